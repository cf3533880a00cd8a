using System;
using System.Reflection;

namespace Normetro.Frame
{
    /// <summary>Late-bound calls into plug-in assemblies.</summary>
    public static class Builder
    {
        /// <summary>Calls the static <paramref name="method"/> of the type "Namespace.Type,Assembly".</summary>
        public static object Invoke(string type, string method, params object[] args)
        {
            string[] name = type.Split(',');
            Type t = Assembly.Load(name[1].Trim()).GetType(name[0].Trim(), true);
            return t.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }
    }
}
