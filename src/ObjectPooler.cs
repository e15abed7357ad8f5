/*
 * Keeps two pools of gem objects, one from gemPrefab and one from the larger gemPrefab_L, behind a
 * single scene-wide instance. CreatePool or CreatePool_L builds a pool ahead of time as inactive
 * copies. GetPooledObject or GetPooledObject_L then hands back the first copy that is still
 * inactive. The pools never grow, and an object counts as in use only while it is active.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools the gems: the default pool for six-wide boards and the _L pool of large gems for
/// five-wide boards.
/// </summary>
public class ObjectPooler : MonoBehaviour
{
    public static ObjectPooler instance = null;

    public GameObject gemPrefab;
    public GameObject gemPrefab_L;
    public int amountToPool;
    public int amountToPool_L;

    private List<GameObject> pooledObjects = new List<GameObject>();
    private List<GameObject> pooledObjects_L = new List<GameObject>();

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            // A second ObjectPooler destroys its own GameObject, so instance keeps pointing at the
            // first one that woke.
            Destroy(gameObject);
        }
    }

    public void CreatePool()
    {
        FillPool(pooledObjects, gemPrefab, amountToPool);
    }

    public void CreatePool_L()
    {
        FillPool(pooledObjects_L, gemPrefab_L, amountToPool_L);
    }

    public GameObject GetPooledObject()
    {
        return GetInactiveObject(pooledObjects);
    }

    public GameObject GetPooledObject_L()
    {
        return GetInactiveObject(pooledObjects_L);
    }

    private void FillPool(List<GameObject> pool, GameObject prefab, int amount)
    {
        // Each call adds amount new copies to whatever the list already holds, so calling
        // CreatePool twice doubles the pool.
        for (int i = 0; i < amount; i++)
        {
            GameObject pooledObject = Instantiate(prefab);
            pooledObject.SetActive(false);
            pool.Add(pooledObject);
        }
    }

    /// <summary>
    /// Returns null when every pooled object is in use.
    /// </summary>
    private GameObject GetInactiveObject(List<GameObject> pool)
    {
        // Nothing is marked as taken here, so the caller has to activate the object it gets; until
        // then, every call returns that same object.
        for (int i = 0; i < pool.Count; i++)
        {
            if (!pool[i].activeInHierarchy)
            {
                return pool[i];
            }
        }

        return null;
    }
}
