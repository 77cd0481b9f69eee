/*
 * Rewrites an expression tree so that each reference to one parameter is replaced by another,
 * which lets a lambda body be reused under a different parameter.
 */
using System.Linq.Expressions;

namespace Replay.Core.Implementation.Events {
    public class ParameterUpdateVisitor : ExpressionVisitor {
        private readonly ParameterExpression _oldParameter;
        private readonly ParameterExpression _newParameter;

        public ParameterUpdateVisitor(ParameterExpression oldParameter, ParameterExpression newParameter) {
            _oldParameter = oldParameter;
            _newParameter = newParameter;
        }

        protected override Expression VisitParameter(ParameterExpression node) {
            // Matching is by reference, so another parameter with the same name and type is left
            // unchanged.
            if (node == _oldParameter) {
                return _newParameter;
            }

            return base.VisitParameter(node);
        }
    }
}
