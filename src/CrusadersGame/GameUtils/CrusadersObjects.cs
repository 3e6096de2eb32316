namespace CrusadersGame.GameUtils
{
    using System;

    /// <summary>
    /// Looks at a game object as another kind of game object: the object itself when it is a T,
    /// else what it hands on as an ISource of T (a hero's slot, an ability's owner, ...), else
    /// nothing.
    /// </summary>
    public static class CrusadersObjects
    {
        public static T GetThisAs<T>(this ICrusadersObject obj) where T : class
        {
            if (obj == null)
            {
                return null;
            }

            T asT = obj as T;
            if (asT != null)
            {
                return asT;
            }

            ISource<T> source = obj as ISource<T>;
            return source != null ? source.GetAs() : null;
        }

        public static bool IsThis<T>(this ICrusadersObject obj) where T : class
        {
            return GetThisAs<T>(obj) != null;
        }

        /// <summary>
        /// Runs action with the object seen as a T, only when it can be seen as one.
        /// </summary>
        public static void IfThis<T>(this ICrusadersObject obj, Action<T> action) where T : class
        {
            T asT = GetThisAs<T>(obj);
            if (asT != null)
            {
                action(asT);
            }
        }

        /// <summary>
        /// The function's result for the object seen as a T, or orValue when it cannot be seen as
        /// one.
        /// </summary>
        public static R IfThisOr<T, R>(this ICrusadersObject obj, Func<T, R> func, R orValue) where T : class
        {
            T asT = GetThisAs<T>(obj);
            return asT != null ? func(asT) : orValue;
        }
    }
}
