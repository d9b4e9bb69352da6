// Stand-in for the game engine's UnityEngine.dll, which is not rebuilt here: a few types and members
// of our own, some marked for the API updater, for ScriptUpdater to read and update scripts against.
using System;

namespace UnityEngine
{
    public class Component
    {
        public bool enabled { get; set; }

        [Obsolete("Use enabled. (UnityUpgradable) -> enabled")]
        public bool active { get => enabled; set => enabled = value; }

        /// <summary>
        /// This stub's SendMessage does nothing, unlike Unity, which calls the named method on the
        /// object's scripts.
        /// </summary>
        public void SendMessage(string methodName) { }

        [Obsolete("Use SendMessage. (UnityUpgradable) -> SendMessage")]
        public void Send(string methodName) => SendMessage(methodName);

        [Obsolete("Will be removed.")]
        public void Reset() { }
    }

    public class MonoBehaviour : Component { }

    public class Rigidbody : Component { }

    [Obsolete("Renamed. (UnityUpgradable) -> Rigidbody")]
    public class RigidBody : Component { }
}
