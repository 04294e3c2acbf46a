/*
 * The saved workbench configuration: the browser profiles, the archived ones, the active
 * selection and the export settings. ConfigStore keeps it as hub.json in the data folder, and each
 * profile's own Chrome user data under profiles/ beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CollectorHub {
 public sealed class BrowserProfile {public string Id {get;set;} public string Name {get;set;}}
 /// <summary>
 /// A new configuration has no profiles, no active id and no export folder, with all three
 /// export formats chosen.
 /// </summary>
 public sealed class HubConfig {
  public List<BrowserProfile> Profiles {get;set;}=new List<BrowserProfile>();
  public List<BrowserProfile> ArchivedProfiles {get;set;}=new List<BrowserProfile>();
  public string ActiveId {get;set;}
  public string ExportDirectory {get;set;}
  public List<string> ExportFormats {get;set;}=new List<string>{"csv","json","txt"};
 }
 public sealed class ConfigStore {
  public readonly string Root;
  public ConfigStore(string root){Root=Path.GetFullPath(root);}
  string ConfigPath {get {return Path.Combine(Root,"hub.json");}}
  /// <summary>
  /// A missing file gives a new configuration.
  /// </summary>
  public HubConfig Load(){return File.Exists(ConfigPath)?Json.Read<HubConfig>(File.ReadAllText(ConfigPath,Encoding.UTF8)):new HubConfig();}
  public void Save(HubConfig config){Directory.CreateDirectory(Root);File.WriteAllText(ConfigPath,Json.Write(config),new UTF8Encoding(false));}
  public string ProfilePath(string id){return Path.Combine(Root,"profiles",id);}
  public static BrowserProfile NewProfile(string name){return new BrowserProfile{Id=Guid.NewGuid().ToString("N"),Name=CleanName(name)};}
  /// <summary>
  /// Drops control characters, trims and keeps at most 40 characters. Nothing left gives the
  /// placeholder name.
  /// </summary>
  public static string CleanName(string name){
   string clean=new string((name??"").Where(delegate(char c){return !char.IsControl(c);}).ToArray()).Trim();
   if(clean.Length>40)clean=clean.Substring(0,40).Trim();
   return clean.Length==0?"未命名浏览器":clean;
  }
 }
}
