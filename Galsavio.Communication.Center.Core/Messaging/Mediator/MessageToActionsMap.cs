/*
 * Keeps, for each message string, a list of WeakAction entries built from a target, a method and
 * an action type, with every access under a lock on the map. AddAction appends entries. GetActions
 * turns the live entries into delegates, drops the dead ones, and removes the message key once
 * none remain.
 */
namespace Galsavio.Communication.Center.Core.Messaging.Mediator
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Reflection;

    #endregion

    internal class MessageToActionsMap
    {
        #region Fields

        private readonly Dictionary<string, List<WeakAction>> map =
            new Dictionary<string, List<WeakAction>>();

        #endregion Fields

        #region Methods

        internal void AddAction(string message, object target, MethodInfo method, Type actionType)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            lock (map)
            {
                // The first registration for a message creates its list; registering the same
                // target and method again adds a second entry, which is then returned twice.
                if (!map.ContainsKey(message))
                {
                    map[message] = new List<WeakAction>();
                }
                map[message].Add(new WeakAction(target, method, actionType));
            }
        }

        /// <summary>
        /// Returns null for a message with no entry, but an empty list when every entry had died,
        /// because the key is removed only after the scan.
        /// </summary>
        internal List<Delegate> GetActions(string message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            List<Delegate> result;
            lock (map)
            {
                if (!map.ContainsKey(message))
                {
                    return null;
                }

                List<WeakAction> weakActions = map[message];
                result = new List<Delegate>(weakActions.Count);
                // Walks backwards so that RemoveAt(i) never shifts entries not yet visited; as a
                // result, delegates registered as A, B, C come back as C, B, A.
                for (int i = weakActions.Count - 1; i > -1; i--)
                {
                    WeakAction weakAction = weakActions[i];
                    if (!weakAction.IsAlive)
                    {
                        weakActions.RemoveAt(i);
                        continue;
                    }
                    result.Add(weakAction.CreateAction());
                }
                if (weakActions.Count == 0)
                {
                    map.Remove(message);
                }
            }

            return result;
        }

        #endregion Methods
    }
}
