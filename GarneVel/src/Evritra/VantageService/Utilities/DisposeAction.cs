using System;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Runs the action when disposed, so a using block can end with it on every path.
    /// </summary>
    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action?.Invoke();
            _action = null;
        }
    }
}
