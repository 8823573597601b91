/*
 * Drives the sampling form through its private members and checks the generator on its own. A
 * second generator seeded the same way replays each click's draws, so the form's picture can be
 * checked for circles at those values and for statistics text matching a reference drawn on white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;
using rnp2to191;
using SamplingFromHistogram;
using Xunit;

// Windows Forms under Mono is not safe across threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class SamplingTests
{
  private static object Call(MyForm form, string name, params object[] args)
  {
    MethodInfo method = typeof(MyForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
    // With no extra arguments, the form and EventArgs.Empty are passed, as a click handler
    // expects.
    return method.Invoke(form, args.Length > 0 ? args : new object[] { form, EventArgs.Empty });
  }

  private static object Field(MyForm form, string name)
  {
    return typeof(MyForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
  }

  // Mono's FieldInfo.GetValue reads a pointer field wrongly, so rn is read with ldfld.
  private static RNP2to191* Generator(MyForm form)
  {
    var method = new DynamicMethod("rn", typeof(IntPtr), new[] { typeof(MyForm) }, typeof(MyForm), true);
    ILGenerator il = method.GetILGenerator();
    il.Emit(OpCodes.Ldarg_0);
    il.Emit(OpCodes.Ldfld, typeof(MyForm).GetField("rn", BindingFlags.NonPublic | BindingFlags.Instance));
    il.Emit(OpCodes.Ret);
    return (RNP2to191*)(IntPtr)method.Invoke(null, new object[] { form });
  }

  [Fact]
  public void SampleDrawsNValuesAndWritesTheirStatistics()
  {
    RNP2to191 fresh;
    // The test assumes fresh starts like the form's generator, so it can replay each click's
    // draws.
    Module1.ConstructGenerator(&fresh);
    using (var form = new MyForm())
    {
      form.Show();
      var blocks = (HashSet<IntPtr>)typeof(Module1).GetField("blocks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      int live = blocks.Count;
      Call(form, "buttonSample_Click");
      // Skips the ten values the first click drew, ten being the N that the statistics text below
      // assumes.
      for (int i = 0; i < 10; ++i)
        Module1.NextNormal(&fresh, 50, 10);
      // The second click goes on from where the generator was.
      Call(form, "buttonSample_Click");
      var p = new double[10];
      for (int i = 0; i < 10; ++i)
        p[i] = Module1.NextNormal(&fresh, 50, 10);

      var image = (Bitmap)((PictureBox)Field(form, "pictureBox1")).Image;
      Func<double, int> ypos = y => (int)Call(form, "ypos", y);
      foreach (double v in p)
      {
        // Each value should have a blue circle on the y = 0 line, read 10 pixels left of its x.
        Color c = image.GetPixel((int)Call(form, "xpos0to100", v) - 10, ypos(0));
        Assert.True(c.B > 200 && c.R < 100, "no circle at " + v);
      }

      // sum is the total of squared deviations: divided by 10 it gives the standard deviation
      // shown, and divided by 9 the unbiased variance.
      double mean = p.Average(), sum = p.Sum(v => (v - mean) * (v - mean));
      var expected = new Bitmap(image.Width, image.Height);
      Graphics graphics = Graphics.FromImage(expected);
      graphics.Clear(Color.White);
      var font = new Font("ＭＳ ゴシック", ypos(0) - ypos(0.15), GraphicsUnit.Pixel);
      float x = (int)Call(form, "xpos0to100", 50.0);
      var lines = new[] {
        Tuple.Create("平均値 = " + mean.ToString("F2") + "     サンプル数 N = 10", ypos(-0.3)),
        Tuple.Create("標準偏差 = " + Math.Sqrt(sum / 10).ToString("F2") + "     不偏分散 = " + (sum / 9).ToString("F2"), ypos(-0.6)) };
      foreach (var line in lines)
      {
        SizeF sf = graphics.MeasureString(line.Item1, font);
        graphics.DrawString(line.Item1, font, Brushes.Black, x - sf.Width * 0.5f, line.Item2);
        // Only the box each line covers, centred on the x of 50, is compared pixel by pixel.
        for (int px = (int)(x - sf.Width * 0.5f); px < x + sf.Width * 0.5f; ++px)
          for (int py = line.Item2; py < line.Item2 + sf.Height; ++py)
            Assert.Equal(expected.GetPixel(px, py), image.GetPixel(px, py));
      }
      // Each click releases its sample.
      Assert.Equal(live, blocks.Count);

      // A size past what a block can hold is refused before any value is written.
      ((TextBox)Field(form, "textBox1")).Text = "536870912";
      // 536870912 values at 8 bytes each need 2^32 bytes, one past the largest uint that @new's
      // size can hold.
      Assert.Throws<OverflowException>(() => ((Button)Field(form, "buttonSample")).PerformClick());
    }
  }

  [Theory]
  [InlineData("1")]
  [InlineData("abc")]
  public void SampleWithAWrongNShowsTheMessageAndSamplesNothing(string n)
  {
    RNP2to191 fresh;
    Module1.ConstructGenerator(&fresh);
    using (var form = new MyForm())
    {
      form.Show();
      ((TextBox)Field(form, "textBox1")).Text = n;
      bool shown = false;
      // The modal message box blocks the click, so a timer ticking inside its loop closes it and
      // notes that it appeared.
      var timer = new Timer { Interval = 100 };
      timer.Tick += (s, e) =>
      {
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
        {
          shown = true;
          box.Close();
        }
      };
      timer.Start();
      Call(form, "buttonSample_Click");
      timer.Stop();
      Assert.True(shown);
      // Being equal to a freshly seeded generator means the form drew nothing.
      Assert.Equal(fresh, *Generator(form));
    }
  }

  [Fact]
  public void CloseClosesTheForm()
  {
    var form = new MyForm();
    form.Show();
    Call(form, "buttonClose_Click");
    Assert.True(form.IsDisposed);
  }

  [Fact]
  public void GeneratorRepeatsFromItsSeedAndIsNormal()
  {
    RNP2to191 a, b;
    Module1.ConstructGenerator(&a);
    Module1.ConstructGenerator(&b);
    var values = new double[20000];
    for (int i = 0; i < values.Length; ++i)
    {
      values[i] = Module1.NextNormal(&a, 50, 10);
      Assert.Equal(values[i], Module1.NextNormal(&b, 50, 10));
    }
    double mean = values.Average();
    // The mean's standard error here is 10 / √20000 ≈ 0.07, so the ±0.5 window is about seven of
    // them.
    Assert.InRange(mean, 49.5, 50.5);
    // The population standard deviation, dividing by n, must be within 0.5 of sigma.
    Assert.InRange(Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / values.Length), 9.5, 10.5);
  }
}
