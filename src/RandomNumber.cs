/*
 * Wraps one System.Random created along with the object and always hands back that same instance,
 * so all callers share its sequence.
 */
using System;

namespace Aldetix.CodeLibrary.Utils
{
    public class RandomNumber
    {
        public Random Random
        {
            get { return (_random); }
        }

        #region Private attributes and members

        private Random _random = new Random();

        #endregion

        #region Constructors

        public RandomNumber()
        {
            return;
        }

        #endregion // Constructors
    }
}
