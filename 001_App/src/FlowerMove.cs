/*
 * Sways the object up to 10 degrees either way around local Y, each copy with its own random phase
 * and speed.
 */
using UnityEngine;

public class FlowerMove : MonoBehaviour
{
    private float _offset;
    private float _speed = 1f;

    void Start()
    {
        _offset = Random.Range(0f, 100f);
        _speed = Random.Range(6f, 10f);
    }

    void Update()
    {
        // A speed of 6..10 times 0.1 gives 0.6..1 rad/s, which is a sway period of roughly 6 to 10
        // seconds.
        transform.localRotation = Quaternion.Euler(
            0f,
            Mathf.Sin(Time.time * _speed * 0.1f + _offset) * 10f,
            0f
        );
    }
}
