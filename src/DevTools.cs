/*
 * Sends browser debugging-protocol commands to the loopback port held in Port. GetAsync reads HTTP
 * routes as text, and the target list and version lookups build on it. BrowserAsync and
 * EvaluateAsync both go through CallAsync, which opens one WebSocket per command, sends it with id
 * 1 and reads until that reply arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace CollectorHub{
internal sealed class DevTools{internal readonly int Port;internal DevTools(int port){Port=port;}
 internal async Task<string> GetAsync(string route){var req=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+Port+route);req.Proxy=null;req.Timeout=5000;
  // Aborting the request when the 6000 ms token fires bounds the whole asynchronous call,
  // including reading the body.
  using(var cancel=new CancellationTokenSource(6000))using(cancel.Token.Register(req.Abort)){
   using(var res=await req.GetResponseAsync()){using(var reader=new StreamReader(res.GetResponseStream()))return await reader.ReadToEndAsync();}}}
 internal async Task<Dictionary<string,object>[]> TargetsAsync() {return Json.Read<Dictionary<string,object>[]>(await GetAsync("/json/list"));}
 internal async Task<Dictionary<string,object>> BrowserAsync(string method,object args) {var meta=Json.Object(await GetAsync("/json/version"));return await CallAsync(Json.Str(meta,"webSocketDebuggerUrl"),method,args);}
 /// <summary>
 /// awaitPromise waits for a returned promise to settle, and returnByValue asks for the plain value
 /// instead of a remote object reference.
 /// </summary>
 internal async Task<object> EvaluateAsync(Dictionary<string,object> target,string expression){var result=await CallAsync(Json.Str(target,"webSocketDebuggerUrl"),"Runtime.evaluate",new{expression=expression,awaitPromise=true,returnByValue=true,userGesture=true});
  var body=Json.Obj(result["result"]);if(body.ContainsKey("exceptionDetails"))throw new InvalidOperationException("浏览器脚本执行失败："+Json.Write(body["exceptionDetails"]));
  // A result without a value field yields null.
  var value=Json.Obj(body["result"]);return value.TryGetValue("value",out var got)?got:null;}
 internal async Task<Dictionary<string,object>> CallAsync(string ws,string method,object args) {Uri uri;if(!Uri.TryCreate(ws,UriKind.Absolute,out uri)||uri.Scheme!="ws"||(uri.Host!="127.0.0.1"&&uri.Host!="localhost")||uri.Port!=Port)throw new InvalidDataException("浏览器管理接口不是当前本机端口。");
  // One 12-second token bounds connecting, sending and every receive.
  using(var sock=new ClientWebSocket()){using(var cancel=new CancellationTokenSource(12000)){sock.Options.Proxy=null;await sock.ConnectAsync(uri,cancel.Token);
    var payload=Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string,object>{{"id",1},{"method",method},{"params",args??new{}}}));await sock.SendAsync(new ArraySegment<byte>(payload),WebSocketMessageType.Text,true,cancel.Token);
    var buffer=new byte[16384];while(true){using(var memory=new MemoryStream()){WebSocketReceiveResult received;
      // Frames are appended until EndOfMessage; a Close frame or more than 16000000 buffered bytes
      // ends the call.
      do{received=await sock.ReceiveAsync(new ArraySegment<byte>(buffer),cancel.Token);if(received.MessageType==WebSocketMessageType.Close)throw new IOException("浏览器已关闭连接。");memory.Write(buffer,0,received.Count);if(memory.Length>16000000L)throw new IOException("浏览器响应过大。");}while(!received.EndOfMessage);
      // Messages without id 1, such as events, are dropped and reading continues; the matching
      // reply is returned whole, or its error is thrown.
      var result=Json.Object(Encoding.UTF8.GetString(memory.ToArray()));object id;if(result.TryGetValue("id",out id)&&Convert.ToInt32(id)==1){if(result.ContainsKey("error"))throw new InvalidOperationException(Json.Write(result["error"]));return result;}}}}}}
}
}
