using System.Collections.Generic;

namespace ZenlaTor
{
    /// <summary>
    /// Queue of items waiting to be processed; callers lock it themselves
    /// </summary>
    /// <typeparam name="T">type of the queued items</typeparam>
    internal class WaitingQueue<T> : Queue<T>
    {
    }
}
