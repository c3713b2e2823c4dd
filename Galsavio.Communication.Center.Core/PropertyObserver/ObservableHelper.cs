using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Galsavio.Communication.Center.Core.PropertyObserver
{
    public static class ObservableHelper
    {
        /// <summary>
        /// Builds the change args for the property named by the lambda, e.g. x => x.IsCurrentPage.
        /// </summary>
        public static PropertyChangedEventArgs CreateArgs<T>(Expression<Func<T, object>> propertyExpression)
        {
            return new PropertyChangedEventArgs(Reflect.GetProperty(propertyExpression).Name);
        }
    }

    public static class Reflect
    {
        /// <summary>
        /// Returns the property a lambda reads; a value-type property arrives wrapped in a boxing
        /// Convert, which is unwrapped first.
        /// </summary>
        public static PropertyInfo GetProperty(LambdaExpression expression)
        {
            Expression body = expression.Body;
            if (body.NodeType == ExpressionType.Convert)
            {
                body = ((UnaryExpression)body).Operand;
            }
            var member = body as MemberExpression;
            if (member == null || !(member.Member is PropertyInfo))
            {
                throw new ArgumentException("Expression is not a property access", "expression");
            }
            return (PropertyInfo)member.Member;
        }
    }
}
