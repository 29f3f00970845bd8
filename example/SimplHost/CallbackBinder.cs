using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SimplHost
{
    /// <summary>
    /// Binds every public delegate-typed property of an object (the bridge's callbacks) to one
    /// handler that receives the callback name, its parameters and the values passed.
    /// </summary>
    public static class CallbackBinder
    {
        public delegate void Sink(string callback, ParameterInfo[] parameters, object[] values);

        public static void BindAll(object target, Sink sink)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!typeof(Delegate).IsAssignableFrom(property.PropertyType) || !property.CanWrite)
                {
                    continue;
                }
                ParameterInfo[] parameters = property.PropertyType.GetMethod("Invoke").GetParameters();
                ParameterExpression[] arguments = parameters.Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                Expression call = Expression.Invoke(Expression.Constant(sink),
                    Expression.Constant(property.Name),
                    Expression.Constant(parameters),
                    Expression.NewArrayInit(typeof(object), arguments.Select(a => Expression.Convert(a, typeof(object)))));
                property.SetValue(target, Expression.Lambda(property.PropertyType, call, arguments).Compile());
            }
        }

        /// <summary>The values joined with '|', as the host prints them.</summary>
        public static string Join(IEnumerable<object> values)
        {
            return string.Join("|", values.Select(v => v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
