using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
    RigidBody body = new RigidBody();
    List<RigidBody> parts = new List<RigidBody>();

    void Start()
    {
        var spare = new RigidBody();
        spare.active = body.active;
#if UNITY_EDITOR
        Send("OnEditorStart");
#elif UNITY_SERVER
        Send("OnServerStart");
#endif
    }
}
