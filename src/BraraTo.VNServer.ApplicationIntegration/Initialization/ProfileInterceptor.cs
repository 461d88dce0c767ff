/*
 * Times each proxied interface call with a profiler timer named "DeclaringType.Method". Each timer
 * is tagged with how deeply such calls are nested on the current thread.
 */
using Castle.DynamicProxy;
using BraraTo.VNServer.Utilities.Infrastructure;

namespace BraraTo.VNServer.ApplicationIntegration.Initialization
{
    [System.Diagnostics.DebuggerStepThrough]
    public class ProfileInterceptor : IInterceptor
    {
        /// <summary>
        /// Thread-static, so calls on different threads keep separate depths.
        /// </summary>
        [System.ThreadStatic] private static int _nestingLevel;


        public void Intercept(IInvocation invocation)
        {
            try
            {
                var methodInfo = invocation.Method;
                var methodName = methodInfo.DeclaringType.Name + "." + methodInfo.Name;

                // The level is read before the increment, so an outermost call is timed at 0 and a
                // proxied call made inside it at 1.
                using(Infrastructure.Profiler.GetTimer(methodName, _nestingLevel))
                {
                    _nestingLevel++;
                    invocation.Proceed();
                }
            }
            finally
            {
                // Runs even when the call throws, so the depth is restored; the guard keeps it
                // from going below zero.
                if(_nestingLevel > 0) _nestingLevel--;
            }
        }
    }
}
