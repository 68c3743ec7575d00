// Stand-in for the Unity engine: components and the calls that the engine makes of them by name, the frame
// clock and positions, as far as the plugin, the game's stand-in and the host use them.
using System;
using System.Reflection;

namespace UnityEngine {
    public class MonoBehaviour {
        /// <summary>
        /// Calls the component's method of that name, as the engine calls Awake, Update and OnDestroy.
        /// </summary>
        public void SendMessage(string methodName){
            GetType().GetMethod(methodName,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(this,BindingFlags.DoNotWrapExceptions,null,null,null);
        }
    }

    public static class Time {
        /// <summary>
        /// Seconds since the game started; the host's frame loop advances it.
        /// </summary>
        public static float realtimeSinceStartup;
    }

    public struct Vector3 {
        public float x,y,z;
        public Vector3(float x,float y,float z){this.x=x;this.y=y;this.z=z;}
        public static float Distance(Vector3 a,Vector3 b){float dx=a.x-b.x,dy=a.y-b.y,dz=a.z-b.z;return MathF.Sqrt(dx*dx+dy*dy+dz*dz);}
    }
}
