/*
 * Interfaces for borrowing and returning reusable objects, where each pooled object is given the
 * pool that owns it.
 */
using System;

// Minimize GC pressure.
public interface IPool
{
    void Return(object o);
    object Borrow();
}

public interface IPooledObject
{
    void SetPool(IPool pool);
    void Return();
}
