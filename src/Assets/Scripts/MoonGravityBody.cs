/*
 * Replaces Unity's built-in gravity on this Rigidbody with a constant downward acceleration
 * applied each physics step, skipped while the body is kinematic.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public sealed class MoonGravityBody : MonoBehaviour
{
    [InspectorName("Лунная гравитация (м/с²)"), Min(0)]
    public float gravity = 1.62f;

    Rigidbody body;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        body.useGravity = false;
    }

    void FixedUpdate()
    {
        if(body.isKinematic) return;
        body.AddForce(Vector3.down * gravity, ForceMode.Acceleration);
    }
}
