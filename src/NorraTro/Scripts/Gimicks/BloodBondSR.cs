using UnityEngine;

/// <summary>
/// Renames this GameObject, and every GameObject holding a collider under it,
/// to the loose round prefab's clone name.
/// </summary>
public class BloodBondSR : MonoBehaviour
{
    private void Awake()
    {
        string loosePrefabName = "Ammo_69_CashMoney_D100(Clone)";

        gameObject.name = loosePrefabName;

        // Includes inactive colliders, so ones switched on later carry the same name.
        Collider[] allChildColliders = GetComponentsInChildren<Collider>(true);

        for (int i = 0; i < allChildColliders.Length; i++)
        {
            allChildColliders[i].gameObject.name = loosePrefabName;
        }
    }
}
