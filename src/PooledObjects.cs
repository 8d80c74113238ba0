using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Any poolable class should inherit from this to help enforce the API
/// </summary>
public class PooledObject : IPooledObject
{
    /// <summary>
    /// Set by SetPool when a Pool creates this object; Return needs it.
    /// </summary>
    IPool pool;

    public PooledObject()
    { }

    public void SetPool(IPool pool)
    {
        this.pool = pool;
    }

    public void Return()
    {
        pool.Return(this);
    }
}

/// <summary>
/// Generic pool container for reuse of any pooled class.
/// </summary>
/// <typeparam name="T"></typeparam>
public class Pool<T> : IPool where T : IPooledObject, new()
{
    private List<T> existing = new List<T>();

    public Pool() { }

    public T BorrowTyped()
    {
        return (T)Borrow();
    }

    #region IPool
    public object Borrow()
    {
        T t;
        if (existing.Count > 0)
        {
            // Takes from the end, so the last returned object is reused first without shifting the
            // list.
            t = existing[existing.Count - 1];
            existing.RemoveAt(existing.Count - 1);
        }
        else
        {
            t = new T();
            t.SetPool(this);
        }
        return t;
    }
    public void Return(object o)
    {
        // Stored without reset; borrowers must clear old state themselves.
        existing.Add((T)o);
    }
    #endregion
}
