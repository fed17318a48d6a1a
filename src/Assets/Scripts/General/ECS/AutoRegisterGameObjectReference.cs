/*
 * Registers this GameObject with EntityGameObjectMapper while enabled and removes it when
 * disabled.
 */
using UnityEngine;

public class AutoRegisterGameObjectReference : MonoBehaviour
{
    private void OnEnable()
    {
        EntityGameObjectMapper.RegisterGameObject(gameObject);
    }

    private void OnDisable()
    {
        EntityGameObjectMapper.UnregisterGameObject(gameObject);
    }
}
