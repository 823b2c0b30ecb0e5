/*
 * Checks an invariant of the program and fails loudly when it does not hold.
 */
using System;

namespace Peldevio
{
    public class AssertionError : Exception
    {
        public AssertionError()
            : base("Assertion failed")
        {
        }
    }

    public static class Assert
    {
        public static void Check(bool aCondition)
        {
            if (!aCondition)
            {
                throw new AssertionError();
            }
        }
    }
}
