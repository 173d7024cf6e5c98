/*
 * Holds plain records for server list entries and clickable regions, and renders a dithered grey
 * background into a small bitmap. Each Render call eases MouseX/MouseY toward TargetX/TargetY,
 * computes every cell in parallel from noise whose coordinates are warped by earlier noise layers,
 * then copies the int buffer into Bitmap row by row. Callers set the targets in the same 0 to 1
 * range as the 0.5 defaults and call Render repeatedly with a growing time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Marathon
{
    internal class ServerEntry
    {
        public string Name = "";
        public string Address = "";
        public string Password = "";
        public string Map = "";
        public int State;
        public int Players;
        public int MaxPlayers;
    }

    /// <summary>
    /// A rectangle paired with the action to run when it is clicked, identified by Id.
    /// </summary>
    internal class HotSpot
    {
        public string Id;
        public RectangleF Rect;
        public Action OnClick;
    }

    // Animated background rendered per-pixel from domain-warped fractal value noise,
    // with Bayer dither and 5-level quantization. One pixel = 5 screen px.
    internal class PixelBackground
    {
        public const int Pixel = 5;
        private const float Levels = 5f;
        /// <summary>
        /// 4x4 ordered-dither thresholds holding 0 to 15 once each, indexed by (y mod 4) * 4 + (x
        /// mod 4).
        /// </summary>
        private static readonly float[] Bayer = {
            0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5
        };

        public readonly int Cols, Rows;
        public readonly Bitmap Bitmap;
        /// <summary>
        /// Row-major ARGB values for every cell, filled by Render before being copied into Bitmap.
        /// </summary>
        private readonly int[] buf;
        public float MouseX = 0.5f, MouseY = 0.5f;
        public float TargetX = 0.5f, TargetY = 0.5f;

        public PixelBackground(float w, float h)
        {
            // Rounds up so partial cells are covered, e.g. w = 101 gives 21 columns; Max keeps
            // zero or negative sizes at one cell.
            Cols = Math.Max(1, (int)Math.Ceiling(w / Pixel));
            Rows = Math.Max(1, (int)Math.Ceiling(h / Pixel));
            Bitmap = new Bitmap(Cols, Rows, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            buf = new int[Cols * Rows];
        }

        private static float Fract(float v) { return v - (float)Math.Floor(v); }

        private static float Hash(float x, float y)
        {
            // Fract keeps each step and the result in the range 0 to 1.
            x = Fract(x * 123.34f);
            y = Fract(y * 456.21f);
            float d = x * (x + 45.32f) + y * (y + 45.32f);
            x += d; y += d;
            return Fract(x * y);
        }

        private static float Noise(float x, float y)
        {
            float ix = (float)Math.Floor(x), iy = (float)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep fade gives zero slope at lattice edges, e.g. fx = 0.25 becomes 0.15625.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy), b = Hash(ix + 1f, iy);
            float c = Hash(ix, iy + 1f), e = Hash(ix + 1f, iy + 1f);
            // Bilinear blend of the four corner hashes using the faded weights.
            return a + (b - a) * fx + (c + (e - c) * fx - (a + (b - a) * fx)) * fy;
        }

        private static float Fbm(float x, float y, int octaves = 4)
        {
            float value = 0f, amp = 0.5f;
            for (int i = 0; i < octaves; i++)
            {
                value += amp * Noise(x, y);
                // Rotates the point by the matrix (0.8, 0.6; -0.6, 0.8) and scales it by 2.02 so
                // octaves do not line up; with amp halving, four octaves weigh at most 0.9375.
                float nx = (0.8f * x + 0.6f * y) * 2.02f;
                float ny = (-0.6f * x + 0.8f * y) * 2.02f;
                x = nx; y = ny;
                amp *= 0.5f;
            }
            return value;
        }

        private static float Smooth(float e0, float e1, float x)
        {
            // Clamps to 0 to 1 before the smoothstep, e.g. Smooth(0.18, 0.82, 0.5) gives 0.5.
            float t = Math.Max(0f, Math.Min(1f, (x - e0) / (e1 - e0)));
            return t * t * (3f - 2f * t);
        }

        public void Render(float seconds)
        {
            // Moves 6% of the remaining distance per call, e.g. 0.5 toward 1.0 becomes 0.53.
            MouseX += (TargetX - MouseX) * 0.06f;
            MouseY += (TargetY - MouseY) * 0.06f;

            float t = seconds * 0.035f;
            float mx = (MouseX - 0.5f) * 0.25f, my = (MouseY - 0.5f) * 0.25f;
            int cols = Cols, rows = Rows;

            Parallel.For(0, rows, row =>
            {
                // Flips vertically so buffer row 0 gets the largest v, making fade near 1 at the
                // top and 0.35 at the bottom.
                int py = rows - 1 - row;
                float v = (py + 0.5f) / rows;
                float uy = (py + 0.5f - 0.5f * rows) / rows;
                float fade = 0.35f + 0.65f * Smooth(0f, 0.9f, v);
                for (int col = 0; col < cols; col++)
                {
                    // Dividing by rows rather than cols keeps cells square and centres coordinates
                    // on zero.
                    float px = (col + 0.5f - 0.5f * cols) / rows;

                    // q warps the inputs of r, and r warps the final sample n.
                    float qx = Fbm(px * 1.6f + mx, uy * 1.6f + t + my, 3);
                    float qy = Fbm(px * 1.6f + 5.2f - t, uy * 1.6f + 1.3f - t, 3);
                    float rx = Fbm(px * 1.4f + 2.2f * qx + 1.7f + t * 0.6f,
                                   uy * 1.4f + 2.2f * qy + 9.2f + t * 0.6f, 3);
                    float ry = Fbm(px * 1.4f + 2.2f * qx + 8.3f - t * 0.4f,
                                   uy * 1.4f + 2.2f * qy + 2.8f - t * 0.4f, 3);
                    float n = Fbm(px * 1.3f + 2.4f * rx, uy * 1.3f + 2.4f * ry, 4);
                    n = Smooth(0.18f, 0.82f, n);

                    // Elliptical distance from centre; vignette starts darkening at 0.6 and
                    // reaches black at 1.5.
                    float r = (float)Math.Sqrt(px * 0.8f * px * 0.8f + uy * uy);
                    float vignette = 1f - Smooth(0.6f, 1.5f, r);
                    float color = n * fade * vignette;

                    // Threshold lies between -0.5 and 0.4375 and shifts the rounding to one of the
                    // quantization levels.
                    float th = (Bayer[(col & 3) + ((py & 3) << 2)] / 16f) - 0.5f;
                    color = (float)Math.Floor(color * Levels + th + 0.5f) / Levels;
                    color = Math.Max(0f, Math.Min(1f, color)) * 0.26f;

                    // Color is at most 0.26, so g ranges from 8 to 72.
                    int g = 8 + (int)(color * 247f);
                    buf[row * cols + col] = unchecked((int)0xFF000000) | (g << 16) | (g << 8) | g;
                }
            });

            var bd = Bitmap.LockBits(new Rectangle(0, 0, cols, rows),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            // Copies row by row because Stride may be wider than cols pixels.
            for (int row = 0; row < rows; row++)
                System.Runtime.InteropServices.Marshal.Copy(buf, row * cols, IntPtr.Add(bd.Scan0, row * bd.Stride), cols);
            Bitmap.UnlockBits(bd);
        }
    }

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm(args));
        }
    }

    // Main window: the animated background with one clickable row per server from servers.json
    // beside the exe, or from the path given as the first argument.
    internal class MainForm : Form
    {
        public readonly ServerEntry[] Servers;
        public readonly List<HotSpot> HotSpots = new List<HotSpot>();
        public PixelBackground Background;
        public ServerEntry Selected;
        private readonly DateTime start = DateTime.Now;
        private readonly Timer timer = new Timer { Interval = 30 };

        public MainForm(string[] args)
        {
            Text = "Marathon";
            ClientSize = new Size(640, 400);
            DoubleBuffered = true;
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json");
            Servers = new JavaScriptSerializer().Deserialize<ServerEntry[]>(File.ReadAllText(path));
            for (int i = 0; i < Servers.Length; i++)
            {
                var server = Servers[i];
                HotSpots.Add(new HotSpot
                {
                    Id = server.Name,
                    Rect = new RectangleF(20, 20 + i * 30, 400, 26),
                    // Selects the server: its row is drawn highlighted and the title names it.
                    OnClick = () => { Selected = server; Text = "Marathon - " + server.Name + " (" + server.Address + ")"; Invalidate(); }
                });
            }
            timer.Tick += (s, e) => Animate();
            timer.Start();
        }

        // Renders the next frame with the seconds since start and repaints.
        public void Animate()
        {
            Background.Render((float)(DateTime.Now - start).TotalSeconds);
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Background = new PixelBackground(ClientSize.Width, ClientSize.Height);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Background.TargetX = (float)e.X / ClientSize.Width;
            Background.TargetY = (float)e.Y / ClientSize.Height;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            HotSpots.FirstOrDefault(h => h.Rect.Contains(e.Location))?.OnClick();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Nearest-neighbour stretch so one cell covers Pixel by Pixel screen pixels.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(Background.Bitmap, 0, 0, Background.Cols * PixelBackground.Pixel, Background.Rows * PixelBackground.Pixel);
            for (int i = 0; i < Servers.Length; i++)
            {
                var server = Servers[i];
                if (server == Selected)
                    e.Graphics.FillRectangle(Brushes.DimGray, HotSpots[i].Rect);
                e.Graphics.DrawString(server.Name + "    " + server.Map + "    " + server.Players + "/" + server.MaxPlayers,
                    Font, Brushes.White, HotSpots[i].Rect.Location);
            }
        }
    }
}
