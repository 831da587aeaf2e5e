namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>Routine methods for generating hashcodes for object types (esp. strings)</summary>
    public class HashCode
    {
        /// <summary>My code for computing a hash for arbitrarily complicated objects</summary>
        /// <param name="args">Arbitrarily complicated objects to compute a hash for</param>
        /// <returns>Computed automagically arbitrary hash code that'll look the same for the same objects with toString/GetHashCode</returns>
        public static int GetHashCode(params object[] args)
        {
            // Null items are skipped, so they leave the hash unchanged, and order matters: (a, b)
            // and (b, a) usually hash differently.
            int hash = 17;

            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    object o = args[i];
                    if (o != null)
                    {
                        // Integer overflow wraps around in an unchecked context, which is normal
                        // for hash arithmetic.
                        hash = hash * 37 + o.GetHashCode();
                    }
                }
            }

            return hash;
        }
    }
}
