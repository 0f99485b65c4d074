/*
 * Pairs a Delete method with an ObjectDeleted event for listeners.
 */
using System;

namespace SafeLib
{
    public interface IDeletableItem
    {
        event EventHandler ObjectDeleted;
        void Delete();
    }
}
