/*
 * Turns a property-access lambda into a dotted path string and reads a value back by walking such
 * a path with reflection, one public property per segment.
 */
using System;
using System.Linq.Expressions;

namespace Ponder
{
    internal class Reflect
    {
        /// <summary>
        /// For x =&gt; x.Address.City the result is 'Address.City'.
        /// </summary>
        public static string Path<T>(Expression<Func<T, object>> expression)
        {
            return GetPropertyName(expression);
        }

        public static object Value(object obj, string path)
        {
            // Each segment is looked up on the runtime type of the current object; an unknown name
            // returns null, and a null value part-way ends the walk with null.
            var props = path.Split('.');

            foreach (var prop in props)
            {
                var pi = obj.GetType().GetProperty(prop);

                if (pi == null)
                {
                    return null;
                }

                obj = pi.GetValue(obj, null);

                if (obj == null)
                {
                    break;
                }
            }

            return obj;
        }

        private static string GetPropertyName(Expression expression)
        {
            if (expression == null)
            {
                return "";
            }

            if (expression is LambdaExpression)
            {
                expression = (expression as LambdaExpression).Body;
            }

            // A lambda returning object wraps value-type members in a conversion node, which is
            // unwrapped here.
            if (expression is UnaryExpression)
            {
                expression = (expression as UnaryExpression).Operand;
            }

            if (expression is MemberExpression)
            {
                dynamic node = expression;
                Expression next = node.Expression;
                // Recursion ends at the lambda parameter, which is not a member access and yields
                // an empty string, so no leading dot is added.
                var path = GetPropertyName(next);
                if (!String.IsNullOrEmpty(path))
                {
                    path = path + ".";
                }
                var member = node.Member;

                // Get the name.
                string name = member.Name;
                return path + name;
            }

            return "";
        }
    }
}
