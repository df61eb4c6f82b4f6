// Stand-in of Windows.Foundation.Deferral: a handler takes it to finish its work after it returns.
using System;

namespace Windows.Foundation
{
    public sealed class Deferral
    {
        private readonly Action _completed;

        internal Deferral(Action completed)
        {
            _completed = completed;
        }

        public void Complete()
        {
            _completed();
        }
    }
}
