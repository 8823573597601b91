/*
 * Shows a window that, on each Sample click, maximizes itself and draws a bell curve with center
 * 50 and width 10 on a fresh bitmap. It then draws N values from Module1.NextNormal as circles on
 * the curve's axis and prints their mean, standard deviation and unbiased variance. The object
 * behind rn is built at load and released in Dispose. The click handler sets pw, ph and the x0..y1
 * bounds that xpos0to100 and ypos read, so those helpers give meaningful positions only after that
 * point of a click.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Runtime.CompilerServices;

namespace SamplingFromHistogram
{
  public class MyForm : Form
  {
    private Label label1;
    private TextBox textBox1;
    private Button buttonSample;
    private Button buttonClose;
    private PictureBox pictureBox1;
    private System.ComponentModel.Container components;

    /// <summary>
    /// Bitmap size and plotting bounds, recomputed on each Sample click from the current client
    /// area.
    /// </summary>
    private int pw;
    private int ph;
    private int x0;
    private int x1;
    private int y0;
    private int y1;

    private unsafe rnp2to191.RNP2to191* rn;

    public MyForm()
    {
      InitializeComponent();
    }

    protected override unsafe void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      // Only on the form's own thread; the module releases at unload what an undisposed form kept.
      if (disposing)
      {
        Module1.delete(rn);
        rn = null;
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.label1 = new System.Windows.Forms.Label();
      this.textBox1 = new System.Windows.Forms.TextBox();
      this.buttonSample = new System.Windows.Forms.Button();
      this.buttonClose = new System.Windows.Forms.Button();
      this.pictureBox1 = new PictureBox();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular,
            System.Drawing.GraphicsUnit.Point, ((byte)(128)));
      this.label1.Location = new System.Drawing.Point(1, -1);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(36, 16);
      this.label1.TabIndex = 0;
      this.label1.Text = "N = ";
      //
      // textBox1
      //
      this.textBox1.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular,
            System.Drawing.GraphicsUnit.Point, ((byte)(128)));
      this.textBox1.Location = new System.Drawing.Point(30, -1);
      this.textBox1.Name = "textBox1";
      this.textBox1.Size = new System.Drawing.Size(59, 23);
      this.textBox1.TabIndex = 1;
      this.textBox1.Text = "10";
      // 
      // buttonSample
      // 
      this.buttonSample.Location = new System.Drawing.Point(95, 1);
      this.buttonSample.Name = "buttonSample";
      this.buttonSample.Size = new System.Drawing.Size(75, 23);
      this.buttonSample.TabIndex = 2;
      this.buttonSample.Text = "Sample";
      this.buttonSample.UseVisualStyleBackColor = true;
      this.buttonSample.Click += new System.EventHandler(this.buttonSample_Click);
      // 
      // buttonClose
      // 
      this.buttonClose.Location = new System.Drawing.Point(197, 1);
      this.buttonClose.Name = "buttonClose";
      this.buttonClose.Size = new System.Drawing.Size(75, 23);
      this.buttonClose.TabIndex = 3;
      this.buttonClose.Text = "Close";
      this.buttonClose.UseVisualStyleBackColor = true;
      this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
      //
      // pictureBox1
      //
      this.pictureBox1.Location = new System.Drawing.Point(60, 92);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new System.Drawing.Size(100, 50);
      this.pictureBox1.TabIndex = 4;
      this.pictureBox1.TabStop = false;
      //
      // MyForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(284, 262);
      this.Controls.Add(this.pictureBox1);
      this.Controls.Add(this.buttonClose);
      this.Controls.Add(this.buttonSample);
      this.Controls.Add(this.textBox1);
      this.Controls.Add(this.label1);
      this.Name = "MyForm";
      this.Text = "MyForm";
      this.Load += new System.EventHandler(this.MyForm_Load);
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private void buttonClose_Click(object sender, EventArgs e)
    {
      this.Close();
    }

    private int xpos0to100(double x)
    {
      // Maps 0..100 linearly onto x0..x1 and truncates to an integer; with pw = 1000, x0 = 100 and
      // x1 = 900, so x = 50 gives 800*50/100+100 = 500.
      return (int)((x1 - x0) * x / 100 + x0);
    }

    private int ypos(double y)
    {
      // Maps y = 0 to y0 and y = 1 to y1, so larger y goes up the screen; with ph = 500, y0 = 300
      // and y1 = 100, so ypos(1) = 100 and ypos(-0.05) = 310.
      return (int)(y0 - (y0 - y1) * y);
    }

    private double sqr(double x)
    {
      return x*x;
    }

    private double phi_kernel(double x, double mu, double sigma)
    {
      // Unnormalized Gaussian shape with its peak of 1 at x = mu; x = 60 with mu 50 and sigma 10
      // gives exp(-0.5), about 0.61.
      return Math.Exp(sqr((x - mu) / sigma) * -0.5);
    }

    /// <summary>
    /// Runs once at form load, so the object behind rn exists before any Sample click. If
    /// allocation returns null, rn stays null. If Module1.ConstructGenerator throws, constructed is
    /// still false and the raw block is released, so nothing leaks on a failed construction.
    /// </summary>
    private unsafe void MyForm_Load(object sender, EventArgs e)
    {
      rnp2to191.RNP2to191* mem = (rnp2to191.RNP2to191*)Module1.@new(96u);
      bool constructed = false;
      try
      {
        rn = (mem != null) ? Module1.ConstructGenerator(mem) : null;
        // Set only after ConstructGenerator returns, so the finally block frees mem only when
        // construction did not finish.
        constructed = true;
      }
      finally
      {
        if (!constructed)
          Module1.delete(mem);
      }
    }

    private unsafe void buttonSample_Click(object sender, EventArgs e)
    {
      this.WindowState = FormWindowState.Maximized;
      buttonClose.Top = 0;
      buttonClose.Left = ClientSize.Width - buttonClose.Width;

      pw = ClientSize.Width;
      ph = ClientSize.Height - buttonClose.Height;

      pictureBox1.Top = buttonClose.Height;
      pictureBox1.Left = 0;
      pictureBox1.Width = ClientSize.Width;
      pictureBox1.Height = ph;
      // Disposes the bitmap from an earlier click before replacing it, so repeated clicks do not
      // keep old images alive.
      if (pictureBox1.Image != null)
        pictureBox1.Image.Dispose();
      pictureBox1.Image = new Bitmap(pw, ph);

      Graphics graphics = Graphics.FromImage(pictureBox1.Image);

      Pen pen = new Pen(Color.Red);

      x0 = (int)(pw * 0.1);
      x1 = (int)(pw * 0.9);
      y0 = (int)(ph * 0.6);
      y1 = (int)(ph * 0.2);

      Brush sbrush = new SolidBrush(Color.White);
      graphics.FillRectangle(sbrush, 0, 0, pw, ph);

      pen.Width = 2;
      pen.Color = Color.Black;
      graphics.DrawLine(pen, xpos0to100(-10), ypos(0), xpos0to100(110), ypos(0));
      graphics.DrawLine(pen, xpos0to100(0), ypos(0), xpos0to100(0), ypos(-0.05));
      graphics.DrawLine(pen, xpos0to100(50), ypos(0), xpos0to100(50), ypos(-0.05));
      graphics.DrawLine(pen, xpos0to100(100), ypos(0), xpos0to100(100), ypos(-0.05));
      {
        string msg = "0";
        // Font height in pixels equals the screen height of 0.1 y units, which is 20 px when ph =
        // 500; each label is centered by subtracting half its measured width.
        Font font = new System.Drawing.Font("ＭＳ ゴシック", ypos(0) - ypos(0.1),
           System.Drawing.GraphicsUnit.Pixel);
        Brush brush = new SolidBrush(Color.Black);
        SizeF sf = graphics.MeasureString(msg, font);  // 文字列の大きさを得る
        float x = xpos0to100(0);
        graphics.DrawString(msg, font, brush, x - (sf.Width * 0.5f), ypos(-0.07));
      }
      {
        string msg = "50";
        Font font = new System.Drawing.Font("ＭＳ ゴシック", ypos(0) - ypos(0.1),
           System.Drawing.GraphicsUnit.Pixel);
        SizeF sf = graphics.MeasureString(msg, font);  // 文字列の大きさを得る
        float x = xpos0to100(50);
        graphics.DrawString(msg, font, Brushes.Black, x - (sf.Width * 0.5f), ypos(-0.07));
      }
      {
        string msg = "100";
        Font font = new System.Drawing.Font("ＭＳ ゴシック", ypos(0) - ypos(0.1),
           System.Drawing.GraphicsUnit.Pixel);
        SizeF sf = graphics.MeasureString(msg, font);  // 文字列の大きさを得る
        float x = xpos0to100(100);
        graphics.DrawString(msg, font, Brushes.Black, x - (sf.Width * 0.5f), ypos(-0.07));
      }

      pen.Width = 3;
      pen.SetLineCap(System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.DashCap.Round);
      double xs = 0;
      double xe;
      // Draws the curve as short segments 0.1 apart, starting at 0 and stopping once xs reaches
      // 100, which is about a thousand segments.
      do
      {
        xe = xs + 0.1;
        graphics.DrawLine(pen, xpos0to100(xs), ypos(phi_kernel(xs, 50, 10)), xpos0to100(xe), ypos(phi_kernel(xe, 50, 10)));
      } while ((xs = xs + 0.1) < 100);

      {
        int n;
        // At least two samples are needed because the unbiased variance below divides by n - 1.
        if (!int.TryParse(textBox1.Text, out n) || n < 2)
          MessageBox.Show("サンプル数は２以上を指定します");
        else
        {
          {
            string msg = "μ = 50      σ = 10";
            Font font = new System.Drawing.Font("Times New Roman", ypos(0) - ypos(0.2),
               System.Drawing.GraphicsUnit.Pixel);
            SizeF sf = graphics.MeasureString(msg, font);  // 文字列の大きさを得る
            float x = xpos0to100(50);
            graphics.DrawString(msg, font, Brushes.Black, x - (sf.Width * 0.5f), ypos(1.4));
          }

          // The checked multiplication throws OverflowException instead of allocating a
          // wrapped-around size when n * 8 exceeds the uint range.
          double* p = (double*)(Module1.@new(checked((uint)n * sizeof (double))));

          for (int i = 0; i < n; ++i)
            p[i] = Module1.NextNormal(rn, 50, 10);

          Pen pen2 = new Pen(Color.Blue, 2);
          for (int i = 0; i < n; ++i)
            graphics.DrawEllipse(pen2, xpos0to100(p[i]) - 10, ypos(0) - 10, 20, 20);


          double sum = 0;
          for (int i = 0; i < n; ++i)
            sum += p[i];
          double mean = sum / n;

          // sum now holds squared deviations; stdDev divides it by n and the variance text divides
          // it by n - 1, so samples 48 and 52 give mean 50, sum 8, stdDev 2 and unbiased variance
          // 8.
          sum = 0;
          for (int i = 0; i < n; ++i)
            sum += sqr(p[i] - mean);
          // The buffer is freed once all reads from p are done; only mean and sum are used after
          // this.
          Module1.delete(p);
          double stdDev = Math.Sqrt(sum / n);
          {
            string msg = "平均値 = " + mean.ToString("F2") + "     サンプル数 N = " + n.ToString();
            Font font = new System.Drawing.Font("ＭＳ ゴシック", ypos(0) - ypos(0.15),
               System.Drawing.GraphicsUnit.Pixel);
            SizeF sf = graphics.MeasureString(msg, font);  // 文字列の大きさを得る
            float x = xpos0to100(50);
            graphics.DrawString(msg, font, Brushes.Black, x - (sf.Width * 0.5f), ypos(-0.3));
          }

          {
            string msg = "標準偏差 = " + stdDev.ToString("F2") + "     不偏分散 = " + (sum / (n - 1)).ToString("F2");
            Font font = new System.Drawing.Font("ＭＳ ゴシック", ypos(0) - ypos(0.15),
               System.Drawing.GraphicsUnit.Pixel);
            SizeF sf = graphics.MeasureString(msg, font);  // 文字列の大きさを得る
            float x = xpos0to100(50);
            graphics.DrawString(msg, font, Brushes.Black, x - (sf.Width * 0.5f), ypos(-0.6));
          }
        }
      }
    }
  }
}
