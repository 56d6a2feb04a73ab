using System;
using System.Linq.Expressions;
using Weldera.EPC.Utilities.Validation;
using System.Reflection;

namespace Weldera.EPC.Utilities.ReflectionHelpers
{
    /// <summary>
    /// Takes expressions over a T parameter, such as x =&gt; x.Name. The non-generic class takes
    /// parameterless ones, such as () =&gt; obj.Name.
    /// </summary>
    public static class MemberInfoSupport<T>
    {
        public static string ExtractMethodName(Expression<Action<T>> methodExpression)
        {
            return MemberInfoSupport.InternalExtractMethodName(methodExpression);
        }

        public static string ExtractPropertyName<TM>(Expression<Func<T, TM>> expressionProvider)
        {
            return MemberInfoSupport.InternalExtractPropertyMember(expressionProvider).Name;
        }

        public static PropertyInfo ExtractPropertyMember<TM>(Expression<Func<T, TM>> expressionProvider)
        {
            return MemberInfoSupport.InternalExtractPropertyMember(expressionProvider);
        }
    }

    public static class MemberInfoSupport
    {
        /// <summary>
        /// Returns the name of a property that exists in type inputted. Throws exception if it doesnt exist.
        /// Expects a expression only to a class property (for example a => a.Name)
        /// </summary>
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {

            return ExtractPropertyMember(propertyExpression).Name;
        }
        
        public static string ExtractMethodName<T>(Expression<Func<T>> methodExpression)
        {
            return InternalExtractMethodName(methodExpression);
        }

        public static string InternalExtractMethodName<T>(Expression<T> methodExpression)
        {
            Assert.IsNotNull(methodExpression, "The value cannot be null");
            // Only the outermost node counts. If a conversion wraps the call, the expression fails
            // the check below.
            MethodCallExpression methodCallExpression =
                methodExpression.Body as MethodCallExpression;
            
            Assert.IsNotNull(methodCallExpression, "The expression is not a method invoke expression.");
            return methodCallExpression.Method.Name;
        }

        public static PropertyInfo ExtractPropertyMember<T>(Expression<Func<T>> propertyExpression)
        {
            return InternalExtractPropertyMember(propertyExpression);
        }

        /// <summary>
        /// This is where the magic happens :)
        /// </summary>
        public static PropertyInfo InternalExtractPropertyMember<T>(Expression<T> propertyExpression)
        {
            // Get a reference to the expression, expecting a member expression containing a "PropertyInfo"
            // Do NOT return the member variable/backing variable.

            Assert.IsNotNull(propertyExpression, "The value cannot be null");
            // Only the outermost member is taken. For x => x.Address.City, this gives City.
            MemberExpression memberExpression = propertyExpression.Body as MemberExpression;
            Assert.IsNotNull(memberExpression, "The value cannot be null");
            // A field access fails here, because its member is a FieldInfo rather than a
            // PropertyInfo.
            PropertyInfo propertyInfo = Assert.CastNotNull<PropertyInfo>(memberExpression.Member,
                                                                          "The member access expression does not access a property.");

            MethodInfo getMethod = propertyInfo.GetGetMethod(true); // true includes a nonpublic getter

            // Static properties are rejected; only instance properties are accepted.
            if (getMethod.IsStatic)
            {
                throw new ArgumentException(
                    "Referenced property is a static property",
                    "propertyExpression");
            }

            return propertyInfo;
        }
    }
}
