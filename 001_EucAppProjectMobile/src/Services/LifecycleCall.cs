using System.Reflection;
using System.Runtime.ExceptionServices;

namespace EucAppProject.Mobile.Services;

// Calls a page's own lifecycle method (OnAppearing/OnDisappearing) by name.
public static class LifecycleCall
{
    // Searches from the concrete type upwards and takes the first override: that is the page's own one.
    public static MethodInfo? Find(Type type, string method)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            // DeclaredOnly with no parameters finds only a method declared on that exact type with
            // no arguments.
            var m = t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }

    // No method is not an error. A throwing method reaches the caller with its own stack.
    public static bool Invoke(object target, string method)
    {
        var m = Find(target.GetType(), method);
        if (m == null) return false;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrowing the inner exception keeps its original stack trace instead of the
            // reflection wrapper's.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
        return true;
    }
}
