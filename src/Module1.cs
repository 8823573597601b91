using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The program's module-level functions: its start, its raw memory blocks and the rnp2to191
/// generator. The blocks that are never released through delete are released when the module
/// unloads.
/// </summary>
internal static class Module1
{
  private static readonly HashSet<IntPtr> blocks = new HashSet<IntPtr>();

  static Module1()
  {
    CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(new EventHandler(ReleaseBlocks));
  }

  [STAThread]
  private static void Main()
  {
    Application.Run(new SamplingFromHistogram.MyForm());
  }

  /// <summary>
  /// A raw unmanaged block of size bytes, released with delete.
  /// </summary>
  internal static unsafe void* @new(uint size)
  {
    IntPtr p = Marshal.AllocHGlobal((IntPtr)size);
    blocks.Add(p);
    return p.ToPointer();
  }

  internal static unsafe void delete(void* p)
  {
    blocks.Remove((IntPtr)p);
    Marshal.FreeHGlobal((IntPtr)p);
  }

  /// <summary>
  /// Releases every block from @new that delete has not released, once even if it runs twice.
  /// </summary>
  private static void ReleaseBlocks(object sender, EventArgs e)
  {
    foreach (IntPtr p in blocks)
      Marshal.FreeHGlobal(p);
    blocks.Clear();
  }

  /// <summary>
  /// Constructs the generator in place with MRG32k3a's usual seed, all six values 12345, so that
  /// a run can be repeated.
  /// </summary>
  internal static unsafe rnp2to191.RNP2to191* ConstructGenerator(rnp2to191.RNP2to191* self)
  {
    self->s10 = self->s11 = self->s12 = 12345;
    self->s20 = self->s21 = self->s22 = 12345;
    return self;
  }

  /// <summary>
  /// The next normally distributed value with mean mu and standard deviation sigma, by the
  /// Box-Muller method from two MRG32k3a uniforms in (0, 1).
  /// </summary>
  internal static unsafe double NextNormal(rnp2to191.RNP2to191* self, double mu, double sigma)
  {
    const double m1 = 4294967087.0, m2 = 4294944443.0;
    double* u = stackalloc double[2];
    for (int i = 0; i < 2; ++i)
    {
      double p1 = (1403580.0 * self->s11 - 810728.0 * self->s10) % m1;
      if (p1 < 0)
        p1 += m1;
      self->s10 = self->s11; self->s11 = self->s12; self->s12 = p1;
      double p2 = (527612.0 * self->s22 - 1370589.0 * self->s20) % m2;
      if (p2 < 0)
        p2 += m2;
      self->s20 = self->s21; self->s21 = self->s22; self->s22 = p2;
      u[i] = ((p1 > p2) ? (p1 - p2) : (p1 - p2 + m1)) / (m1 + 1);
    }
    return mu + sigma * Math.Sqrt(-2 * Math.Log(u[0])) * Math.Cos(2 * Math.PI * u[1]);
  }
}
