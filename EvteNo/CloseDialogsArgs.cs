using System;

namespace EvteNo
{
    /// <summary>
    /// Carries no data; raising the event is the whole signal.
    /// </summary>
    public class CloseDialogsArgs : EventArgs
    {
    }
}
