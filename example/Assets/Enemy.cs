/*
 * Makes an enemy attack by sending an "OnHit" message to its target component.
 */
using UnityEngine;

public class Enemy : MonoBehaviour
{
    void Attack(Component target) => target.Send("OnHit");
}
