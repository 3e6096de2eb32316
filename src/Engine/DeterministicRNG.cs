/*
 * A linear congruential generator whose sequence is fixed by its seed. Each Next sets x to
 * (214013·x + 2531011) masked to 32 bits, then returns bits 16–30 of x, which is a value from 0 to
 * 32767.
 */
namespace Engine
{
  namespace Utilities
  {
    public class DeterministicRNG
    {
      private ulong x;
      private ulong m = 4294967295;
      private ulong outputMask = 2147418112;
      private int outputShift = 16;
      private ulong a = 214013;
      private ulong c = 2531011;

      public DeterministicRNG( ulong seed = 240772)
      {
        x = seed;
      }

      public int Next()
      {
        ulong z = (ulong)(a*x+c);
        x = z & m;
        return (int)((x & outputMask) >> outputShift);
      }
    }
  }
}
