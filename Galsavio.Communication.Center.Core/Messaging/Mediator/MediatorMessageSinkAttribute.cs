/*
 * Marks a method as a mediator message sink, with a message string fixed at construction and an
 * optional, settable parameter type.
 */
using System;

namespace Galsavio.Communication.Center.Core.Messaging.Mediator {
    [AttributeUsage(AttributeTargets.Method)]
    public class MediatorMessageSinkAttribute : Attribute {
        public string Message { get; private set; }

        public Type ParameterType { get; set; }

        public MediatorMessageSinkAttribute(string message) {
            Message = message;
        }
    }
}
