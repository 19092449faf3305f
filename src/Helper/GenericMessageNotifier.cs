using System;

namespace solbeto.Helper
{
    /// <summary>
    /// Carries the answer of a question toast back to whoever asked: true when the user confirms.
    /// </summary>
    public class GenericMessageNotifier
    {
        public event Action<bool> GenericEventHandler;

        public void Answer(bool result)
        {
            GenericEventHandler?.Invoke(result);
        }
    }
}
