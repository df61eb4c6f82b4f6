/*
 * Defines a pluggable activation step. Callers first ask CanHandle with untyped arguments, then
 * call HandleAsync, which the generic base narrows to T.
 */
using System.Threading.Tasks;

namespace ThunderboltControlApp.Activation
{
    internal abstract class ActivationHandler
    {
        public abstract bool CanHandle(object args);
        public abstract Task HandleAsync(object args);
    }

    internal abstract class ActivationHandler<T> : ActivationHandler where T : class
    {
        protected abstract Task HandleInternalAsync(T args);

        public sealed async override Task HandleAsync(object args)
        {
            await HandleInternalAsync(args as T);
        }

        /// <summary>
        /// The type check runs first, so CanHandleInternal gets a non-null T here. Subclasses
        /// narrow acceptance further; by default they accept.
        /// </summary>
        public sealed override bool CanHandle(object args) => args is T && CanHandleInternal(args as T);

        protected virtual bool CanHandleInternal(T args) => true;
    }
}
