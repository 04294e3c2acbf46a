/*
 * JSON helpers on JavaScriptSerializer, with MaxJsonLength raised so large results fit. A parsed
 * object is a Dictionary<string,object>; Obj rejects anything else as malformed data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace CollectorHub {
 internal static class Json {
  static JavaScriptSerializer Serializer(){return new JavaScriptSerializer{MaxJsonLength=int.MaxValue};}
  internal static T Read<T>(string text){return Serializer().Deserialize<T>(text);}
  internal static Dictionary<string,object> Object(string text){return Obj(Serializer().DeserializeObject(text));}
  internal static string Write(object value){return Serializer().Serialize(value);}
  internal static Dictionary<string,object> Obj(object value){var d=value as Dictionary<string,object>;if(d==null)throw new InvalidDataException("结果内容不是对象。");return d;}
  /// <summary>
  /// A missing key or a null value gives an empty string.
  /// </summary>
  internal static string Str(Dictionary<string,object> d,string key){object v;return d.TryGetValue(key,out v)&&v!=null?Convert.ToString(v,CultureInfo.InvariantCulture):"";}
 }
}
