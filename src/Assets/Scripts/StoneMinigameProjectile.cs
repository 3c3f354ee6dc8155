/*
 * Gives a thrown stone the same 1.62 m/s² gravity that the flight prediction assumes. It records
 * only its first contact and whether that contact was the target.
 */
using UnityEngine;

public sealed class StoneMinigameProjectile : MonoBehaviour
{
    [HideInInspector]
    public Transform target;
    [HideInInspector]
    public Collider targetCollider;
    [HideInInspector]
    public bool collided;
    [HideInInspector]
    public bool hitTarget;

    private void FixedUpdate()
    {
        // Runs every physics step because the stone's Rigidbody has built-in gravity turned off.
        GetComponent<Rigidbody>().AddForce(Vector3.down * 1.62f, ForceMode.Acceleration);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collided) return;
        collided = true;
        hitTarget = targetCollider != null
            ? collision.collider == targetCollider
            : target != null && (collision.transform == target || collision.transform.IsChildOf(target));
    }
}
