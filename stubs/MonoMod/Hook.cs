// A plain stand-in for MonoMod.RuntimeDetour, written so the mod runs here; not the real thing.
// Hook hands on to Lib.Harmony: a prefix on the hooked method calls the hook with an orig delegate that runs the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        static readonly Harmony harmony = new("stubs.monomod.hook");
        static readonly Dictionary<MethodBase, Hook> hooks = new();
        [ThreadStatic] static HashSet<MethodBase> bypass;
        readonly MethodBase from;
        readonly MethodInfo to, prefix;

        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from; this.to = to;
            var result = (from as MethodInfo)?.ReturnType ?? typeof(void);
            prefix = result == typeof(void) ? typeof(Hook).GetMethod(nameof(VoidPrefix), BindingFlags.Static | BindingFlags.NonPublic)
                : typeof(Prefix<>).MakeGenericType(result).GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic);
            // A second Hook on the same method replaces the first in this table, so Run finds only
            // the latest one. MonoMod chains several hooks on one method, with each orig reaching
            // the next.
            hooks[from] = this;
            harmony.Patch(from, new HarmonyMethod(prefix));
        }

        public void Dispose()
        {
            harmony.Unpatch(from, prefix);
            hooks.Remove(from);
        }

        static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args) => !Run(__originalMethod, __instance, __args, out _);

        static class Prefix<T>
        {
            static bool Run(MethodBase __originalMethod, object __instance, object[] __args, ref T __result)
            {
                if (!Hook.Run(__originalMethod, __instance, __args, out var value)) return true;
                __result = (T)value;
                return false;
            }
        }

        /// <summary>Calls the hook in place of the original; false when the call is the orig delegate passing through.</summary>
        static bool Run(MethodBase original, object instance, object[] args, out object result)
        {
            result = null;
            bypass ??= new();
            if (bypass.Contains(original) || !hooks.TryGetValue(original, out var hook)) return false;
            var parameters = hook.to.GetParameters();
            var orig = Orig(parameters[0].ParameterType, original);
            var call = new List<object> { orig };
            if (!original.IsStatic) call.Add(instance);
            call.AddRange(args);
            try { result = hook.to.Invoke(null, call.ToArray()); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return true;
        }

        static Delegate Orig(Type type, MethodBase original)
        {
            var invoke = type.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var boxed = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            Expression body = Expression.Call(typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.Static | BindingFlags.NonPublic), Expression.Constant(original), boxed);
            if (invoke.ReturnType != typeof(void)) body = Expression.Convert(body, invoke.ReturnType);
            return Expression.Lambda(type, body, parameters).Compile();
        }

        static object CallOriginal(MethodBase original, object[] all)
        {
            bypass.Add(original);
            try { return original.IsStatic ? original.Invoke(null, all) : original.Invoke(all[0], all.Skip(1).ToArray()); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            finally { bypass.Remove(original); }
        }
    }
}
