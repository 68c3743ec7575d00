// Stand-in for the BepInEx 5 plugin loader: the members that Plugin.cs and the host use. The config file is
// really written, read back and clamped, the file watcher's calls run on the main thread and log lines go
// to the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin:Attribute {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID,string Name,string Version){this.GUID=GUID;this.Name=Name;}
        public string GUID{get;}
        public string Name{get;}
    }

    public abstract class BaseUnityPlugin:MonoBehaviour {
        protected BaseUnityPlugin(){
            var info=(BepInPlugin)Attribute.GetCustomAttribute(GetType(),typeof(BepInPlugin));
            // The path here is relative to the current directory, whereas BepInEx builds it from
            // Paths.ConfigPath under the game's folder; the tests depend on this by switching to a
            // temporary directory.
            Config=new ConfigFile(Path.Combine("BepInEx","config",info.GUID+".cfg"));Logger=new ManualLogSource(info.Name);
        }
        protected ConfigFile Config{get;}
        protected ManualLogSource Logger{get;}
    }

    public static class ThreadingHelper {
        static readonly ConcurrentQueue<Task<object>> queue=new ConcurrentQueue<Task<object>>();
        public static ISynchronizeInvoke SynchronizingObject{get;}=new MainThread();
        /// <summary>
        /// Runs the calls queued since the last frame; the host calls it once a frame on the main thread.
        /// </summary>
        public static void RunQueued(){while(queue.TryDequeue(out var call))call.RunSynchronously();}

        sealed class MainThread:ISynchronizeInvoke {
            /// <summary>
            /// This is always true in this stub, even on the main thread, where BepInEx's helper
            /// gives false.
            /// </summary>
            public bool InvokeRequired=>true;
            public IAsyncResult BeginInvoke(Delegate method,object[] args){var call=new Task<object>(()=>method.DynamicInvoke(args));queue.Enqueue(call);return call;}
            public object EndInvoke(IAsyncResult result){return ((Task<object>)result).Result;}
            public object Invoke(Delegate method,object[] args){return EndInvoke(BeginInvoke(method,args));}
        }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        readonly string name;
        public ManualLogSource(string sourceName){name=sourceName;}
        public void LogInfo(object data){Log("Info",data);}
        public void LogWarning(object data){Log("Warning",data);}
        public void LogError(object data){Log("Error",data);}
        void Log(string level,object data){Console.WriteLine("["+level+": "+name+"] "+data);}
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        readonly List<ConfigEntryBase> entries=new List<ConfigEntryBase>();
        Dictionary<(string,string),string> saved;
        public ConfigFile(string configPath){
            ConfigFilePath=Path.GetFullPath(configPath);
            saved=File.Exists(ConfigFilePath)?Read():new Dictionary<(string,string),string>();
        }
        public string ConfigFilePath{get;}

        public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description){
            return Bind(section,key,defaultValue,new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription configDescription){
            var entry=new ConfigEntry<T>(section,key,defaultValue,configDescription);entries.Add(entry);
            if(saved.TryGetValue((section,key),out var text))entry.Text=text;
            return entry;
        }

        /// <summary>
        /// Sets each bound entry that the file holds; a missing file throws.
        /// </summary>
        public void Reload(){
            saved=Read();
            foreach(var entry in entries)if(saved.TryGetValue((entry.Section,entry.Key),out var text))entry.Text=text;
        }

        public void Save(){
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Each entry gets only its description line here, while BepInEx also writes a file
            // header and comments giving each setting's type, default value and acceptable range.
            File.WriteAllLines(ConfigFilePath,entries.GroupBy(entry=>entry.Section).SelectMany(section=>
                section.SelectMany(entry=>new[]{"","## "+entry.Description.Description,entry.Key+" = "+entry.Text})
                    .Prepend("["+section.Key+"]").Append("")));
        }

        Dictionary<(string,string),string> Read(){
            var values=new Dictionary<(string,string),string>();string section="";
            foreach(string raw in File.ReadAllLines(ConfigFilePath)){
                string line=raw.Trim();int equals=line.IndexOf('=');
                if(line.StartsWith("[")&&line.EndsWith("]"))section=line.Substring(1,line.Length-2);
                else if(!line.StartsWith("#")&&equals>0)values[(section,line.Substring(0,equals).Trim())]=line.Substring(equals+1).Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase {
        protected ConfigEntryBase(string section,string key,ConfigDescription description){Section=section;Key=key;Description=description;}
        public string Section{get;}
        public string Key{get;}
        public ConfigDescription Description{get;}
        /// <summary>
        /// The value as the file holds it, in the invariant culture.
        /// </summary>
        public abstract string Text{get;set;}
    }

    public sealed class ConfigEntry<T>:ConfigEntryBase {
        T value;
        internal ConfigEntry(string section,string key,T defaultValue,ConfigDescription description):base(section,key,description){Value=defaultValue;}
        public T Value{
            get{return value;}
            set{this.value=Description.AcceptableValues is AcceptableValueRange<T> range?range.Clamp(value):value;}
        }
        public override string Text{
            get{return value is bool flag?(flag?"true":"false"):Convert.ToString(value,CultureInfo.InvariantCulture);}
            set{Value=(T)Convert.ChangeType(value,typeof(T),CultureInfo.InvariantCulture);}
        }
    }

    public sealed class ConfigDescription {
        public ConfigDescription(string description,object acceptableValues=null){Description=description;AcceptableValues=acceptableValues;}
        public string Description{get;}
        public object AcceptableValues{get;}
    }

    public sealed class AcceptableValueRange<T> {
        readonly T min,max;
        public AcceptableValueRange(T minValue,T maxValue){min=minValue;max=maxValue;}
        public T Clamp(T value){
            var order=Comparer<T>.Default;
            return order.Compare(value,min)<0?min:order.Compare(value,max)>0?max:value;
        }
    }
}
