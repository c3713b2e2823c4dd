using System;
using System.Reflection;

namespace Galsavio.Communication.Center.Core.Messaging.Mediator {
    /// <summary>
    /// This class represents a weak Action reference. This is especially useful in
    /// situations where we might be holding onto object references for any length of 
    /// time and want to ensure we don’t encounter memory leaks at run time. 
    /// Inheriting from the framework class WeakReference enables us to monitor these
    /// objects reference counts to avoid any unintended run time consequences.
    /// </summary>
    internal class WeakAction : WeakReference {
        #region Instance fields

        /// <summary>
        /// Holds no instance, so keeping it does not keep the subscriber alive; the target is
        /// reached only through the base WeakReference.
        /// </summary>
        private readonly MethodInfo method; // MethodInfo to the target
        private readonly Type delegateType; // Read-only to the delegate type

        #endregion // Instance fields

        #region Constructors and destructor

        /// <summary>
        /// Initializes a new instance of the WeakAction class
        /// </summary>
        /// <param name="target">The target object containing the method</param>
        /// <param name="method">The actual method to invoke</param>
        /// <param name="parameterType">For callbacks that use parameterized objects,
        /// this type defintes the type of the parameter used in the message</param>
        internal WeakAction(object target, MethodInfo method, Type parameterType) :
            base(target) {
            this.method = method;

            // If we don't have a parameter type we'll represent this event as one that doesn't need it
            if (parameterType == null) {
                this.delegateType = typeof(Action);
            } else {
                // With a parameter type T the method must fit Action<T>, and without one it must
                // fit Action; otherwise CreateDelegate throws in CreateAction.
                this.delegateType = typeof(Action<>).MakeGenericType(parameterType);
            }
        }
        #endregion // Constructors and destructor

        /// <summary>
        /// Creates a delegate to the method on the target, or null if the target is no longer alive
        /// </summary>
        /// <returns></returns>
        internal Delegate CreateAction() {
            object classInstance = Target;

            if (classInstance != null) {
                return Delegate.CreateDelegate(delegateType, classInstance, this.method);
            }

            // Null means the target has been collected, so the entry is dead and must not be
            // invoked.
            return null;
        }
    }
}
