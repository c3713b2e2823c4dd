using System;
using System.Collections.Generic;
using System.Reflection;

namespace Galsavio.Communication.Center.Core.Messaging.Mediator
{
    /// <summary>
    /// Delivers a message to every method marked [MediatorMessageSink] for it on the registered
    /// objects. Objects are held weakly, through MessageToActionsMap.
    /// </summary>
    public class Mediator
    {
        private readonly MessageToActionsMap invocationList = new MessageToActionsMap();

        /// <summary>
        /// Registers every sink method of the object, private ones included.
        /// </summary>
        public void Register(object view)
        {
            foreach (MethodInfo method in view.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (MediatorMessageSinkAttribute attribute in method.GetCustomAttributes(typeof(MediatorMessageSinkAttribute), true))
                {
                    invocationList.AddAction(attribute.Message, view, method, attribute.ParameterType);
                }
            }
        }

        public void NotifyColleagues<T>(string message, T parameter)
        {
            List<Delegate> actions = invocationList.GetActions(message);
            if (actions == null) return;

            foreach (Delegate action in actions)
            {
                if (action == null) continue;
                if (action.Method.GetParameters().Length == 0)
                    action.DynamicInvoke();
                else
                    action.DynamicInvoke(parameter);
            }
        }
    }
}
