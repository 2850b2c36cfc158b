/*
 * Keeps a decimal within an inclusive range, returning min when below it and max when above it.
 */
namespace GallaVia {
   /// <summary>
   /// Summary description for MathUtils
   /// </summary>
   public static class MathUtils {
      public static decimal Clamp(decimal value, decimal min, decimal max) {
         if (value < min) {
            return min;
         }

         if (value > max) {
            return max;
         }

         return value;
      }
   }
}
