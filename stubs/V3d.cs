// Stand-in for the 3D renderer (v3d) and its WinForms view control (IXMELIX.V3dView): scenes,
// point geometry, textures, camera image views and 2-D overlay canvases are kept in memory and
// painted plainly by V3dView (points as dots, images scaled to the view, polygons as lines).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace v3d
{
	// managed data of the renderer objects, keyed by their address
	internal static unsafe class Store
	{
		public static List<IntPtr> Scenes = new List<IntPtr>(), Geos = new List<IntPtr>(),
			Views = new List<IntPtr>(), Canvases = new List<IntPtr>();
		public static Dictionary<IntPtr, object> Data = new Dictionary<IntPtr, object>();

		public static unsafe void* Alloc(int size, List<IntPtr> list)
		{
			IntPtr p = Marshal.AllocHGlobal(size);
			byte* b = (byte*)p;
			for (int i = 0; i < size; i++)
				b[i] = 0;
			if (list != null)
				list.Add(p);
			return (void*)p;
		}

		public static unsafe void Free(void* obj, List<IntPtr> list)
		{
			IntPtr p = (IntPtr)obj;
			if (list != null)
				list.Remove(p);
			Data.Remove(p);
			Marshal.FreeHGlobal(p);
		}

		public static T Get<T>(void* obj) where T : class
		{
			object o;
			Data.TryGetValue((IntPtr)obj, out o);
			return o as T;
		}
	}

	public unsafe struct Color4ub
	{
		public byte r, g, b, a;

		public static Color4ub* Create(byte r, byte g, byte b, byte a)
		{
			Color4ub* c = (Color4ub*)Store.Alloc(sizeof(Color4ub), null);
			c->r = r; c->g = g; c->b = b; c->a = a;
			return c;
		}

		public static void Destroy(Color4ub* c) { Store.Free(c, null); }
	}

	/// <summary>A scene drawn into the view of clientWnd while that view shows viewMode.</summary>
	public unsafe struct ExtendedScene
	{
		public IntPtr m_clientWnd;
		public int m_viewMode;
		public bool m_logoDisabled;
		public float m_centerX, m_centerY, m_scale;

		public static ExtendedScene* Create(IntPtr clientWnd, int viewMode)
		{
			ExtendedScene* s = (ExtendedScene*)Store.Alloc(sizeof(ExtendedScene), Store.Scenes);
			s->m_clientWnd = clientWnd;
			s->m_viewMode = viewMode;
			s->m_scale = 1;
			return s;
		}

		public static void Destroy(ExtendedScene* s) { Store.Free(s, Store.Scenes); }

		public void disableLogo() { m_logoDisabled = true; }

		/// <summary>Fits the camera to the visible geometry of this scene.</summary>
		public void fitView()
		{
			float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
			fixed (ExtendedScene* self = &this)
			{
				foreach (IntPtr p in Store.Geos)
				{
					Geo* g = (Geo*)p;
					float[] xyz = Store.Get<float[]>(g);
					if (g->m_scene != self || !g->m_visible || xyz == null)
						continue;
					for (int i = 0; i + 2 < xyz.Length; i += 3)
					{
						x0 = Math.Min(x0, xyz[i]); x1 = Math.Max(x1, xyz[i]);
						y0 = Math.Min(y0, xyz[i + 1]); y1 = Math.Max(y1, xyz[i + 1]);
					}
				}
			}
			if (x1 < x0)
				return;
			m_centerX = (x0 + x1) / 2;
			m_centerY = (y0 + y1) / 2;
			m_scale = 0.9f / Math.Max(Math.Max(x1 - x0, y1 - y0), 1e-6f);
		}

		/// <summary>Repaints the view the scene is drawn into.</summary>
		public void update()
		{
			Control c = Control.FromHandle(m_clientWnd);
			if (c != null)
				c.Invalidate();
		}
	}

	/// <summary>Point geometry (x,y,z triples).</summary>
	public unsafe struct Geo
	{
		public ExtendedScene* m_scene;
		public Texture* m_texture;
		public bool m_visible;

		public static Geo* Create(ExtendedScene* scene)
		{
			Geo* g = (Geo*)Store.Alloc(sizeof(Geo), Store.Geos);
			g->m_scene = scene;
			g->m_visible = true;
			return g;
		}

		public static void Destroy(Geo* g) { Store.Free(g, Store.Geos); }

		public void setPoints(float[] xyz)
		{
			fixed (Geo* self = &this)
				Store.Data[(IntPtr)self] = xyz;
		}

		/// <summary>The texture is mapped onto the points' x-y extent, its first row at the largest y.</summary>
		public void setTexture(Texture* texture) { m_texture = texture; }

		public void setVisible(bool visible) { m_visible = visible; }
	}

	/// <summary>A gray texture of a fixed size.</summary>
	public unsafe struct Texture
	{
		public int m_width, m_height;

		public static Texture* Create(int width, int height)
		{
			Texture* t = (Texture*)Store.Alloc(sizeof(Texture), null);
			t->m_width = Math.Max(width, 1);
			t->m_height = Math.Max(height, 1);
			return t;
		}

		public static void Destroy(Texture* t) { Store.Free(t, null); }

		/// <summary>Resamples a gray image (row by row) to the texture size.</summary>
		public void setPixels(byte[] gray, int width, int height)
		{
			byte[] px = new byte[m_width * m_height];
			for (int y = 0; y < m_height; y++)
				for (int x = 0; x < m_width; x++)
					px[y * m_width + x] = gray[(y * height / m_height) * width + x * width / m_width];
			fixed (Texture* self = &this)
				Store.Data[(IntPtr)self] = px;
		}

		internal byte sample(float u, float v)
		{
			byte[] px;
			fixed (Texture* self = &this)
				px = Store.Get<byte[]>(self);
			if (px == null)
				return 128;
			int x = Math.Min(m_width - 1, Math.Max(0, (int)(u * m_width)));
			int y = Math.Min(m_height - 1, Math.Max(0, (int)(v * m_height)));
			return px[y * m_width + x];
		}
	}

	/// <summary>A 2-D camera image shown over the whole view.</summary>
	public unsafe struct CameraView
	{
		public ExtendedScene* m_scene;
		public bool m_visible;
		public int m_width, m_height;

		public static CameraView* Create(ExtendedScene* scene)
		{
			CameraView* v = (CameraView*)Store.Alloc(sizeof(CameraView), Store.Views);
			v->m_scene = scene;
			return v;
		}

		public static void Destroy(CameraView* v) { Store.Free(v, Store.Views); }

		public void setImage(byte[] gray, int width, int height)
		{
			fixed (CameraView* self = &this)
				Store.Data[(IntPtr)self] = gray;
			m_width = width;
			m_height = height;
			m_scene->update();
		}

		public void setVisible(bool visible) { m_visible = visible; }

		/// <summary>Visible, and its view shows the scene's view mode now.</summary>
		public bool isShown()
		{
			IXMELIX.V3dView view = Control.FromHandle(m_scene->m_clientWnd) as IXMELIX.V3dView;
			return m_visible && view != null && view.ViewMode == m_scene->m_viewMode;
		}
	}

	/// <summary>Listener registered with a scene for the view's events.</summary>
	public unsafe struct IEventListener
	{
		public ExtendedScene* m_scene;

		public static IEventListener* Create(ExtendedScene* scene)
		{
			IEventListener* l = (IEventListener*)Store.Alloc(sizeof(IEventListener), null);
			l->m_scene = scene;
			return l;
		}

		public static void Destroy(IEventListener* l) { Store.Free(l, null); }
	}

	/// <summary>A polygon in view (pixel) coordinates.</summary>
	public unsafe struct Polygon
	{
		public int m_count;

		public static Polygon* Create()
		{
			Polygon* p = (Polygon*)Store.Alloc(sizeof(Polygon), null);
			Store.Data[(IntPtr)p] = new List<Point>();
			return p;
		}

		public static void Destroy(Polygon* p) { Store.Free(p, null); }

		internal List<Point> Points()
		{
			fixed (Polygon* self = &this)
				return Store.Get<List<Point>>(self);
		}

		public void addPoint(int x, int y) { Points().Add(new Point(x, y)); m_count++; }

		public void setPoint(int index, int x, int y) { Points()[index] = new Point(x, y); }

		public void clear() { Points().Clear(); m_count = 0; }

		public int getPointCount() { return m_count; }
	}

	/// <summary>A 2-D overlay drawn over the view of clientWnd.</summary>
	public unsafe struct Canvas
	{
		public IntPtr m_clientWnd;

		public static Canvas* Create(IntPtr clientWnd)
		{
			Canvas* c = (Canvas*)Store.Alloc(sizeof(Canvas), Store.Canvases);
			c->m_clientWnd = clientWnd;
			Store.Data[(IntPtr)c] = new List<IntPtr[]>();
			return c;
		}

		public static void Destroy(Canvas* c)
		{
			c->clear();
			Store.Free(c, Store.Canvases);
		}

		/// <summary>Draws the polygon (closed) in the color until clear(); both must live that long.</summary>
		public void draw(Polygon* polygon, Color4ub* color)
		{
			fixed (Canvas* self = &this)
				Store.Get<List<IntPtr[]>>(self).Add(new IntPtr[] { (IntPtr)polygon, (IntPtr)color });
			update();
		}

		public void clear()
		{
			fixed (Canvas* self = &this)
				Store.Get<List<IntPtr[]>>(self).Clear();
			update();
		}

		void update()
		{
			Control c = Control.FromHandle(m_clientWnd);
			if (c != null)
				c.Invalidate();
		}
	}
}

namespace IXMELIX
{
	public delegate void ClientWndCreatedHandler(object sender);

	/// <summary>
	/// The 3D view: paints the scenes of its current view mode over a plain background.
	/// </summary>
	public unsafe class V3dView : UserControl
	{
		public event ClientWndCreatedHandler ClientWndCreated;
		private bool m_appActive;

		/// <summary>View mode set by NativeMethods.SetViewMode (1 = scan view, 0 = fusion view).</summary>
		public int ViewMode = 1;

		public V3dView(bool appActive)
		{
			m_appActive = appActive;
		}

		public void InitializeComponent()
		{
			Name = "V3dView";
			Dock = DockStyle.Fill;
			DoubleBuffered = true;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			ClientWndCreated?.Invoke(this);
		}

		public void OnApplicationActivated(object sender, EventArgs e) { m_appActive = true; Invalidate(); }

		public void OnApplicationDeactivated(object sender, EventArgs e) { m_appActive = false; Invalidate(); }

		public IntPtr GetClientWnd() { return Handle; }

		/// <summary>Saves the view as a PNG in the Pictures folder (or beside the program).</summary>
		public bool TakeScreenshot()
		{
			try
			{
				string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
				if (string.IsNullOrEmpty(dir))
					dir = AppDomain.CurrentDomain.BaseDirectory;
				using (Bitmap bmp = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
				{
					DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
					bmp.Save(Path.Combine(dir, "IXMELIX_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png"), ImageFormat.Png);
				}
				return true;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Screenshot failed: " + ex.Message);
				return false;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics gr = e.Graphics;
			gr.Clear(m_appActive ? Color.FromArgb(64, 64, 72) : Color.FromArgb(48, 48, 54));
			int size = Math.Min(Width, Height);
			foreach (IntPtr sp in v3d.Store.Scenes)
			{
				v3d.ExtendedScene* s = (v3d.ExtendedScene*)sp;
				if (s->m_clientWnd != Handle || s->m_viewMode != ViewMode)
					continue;
				foreach (IntPtr vp in v3d.Store.Views)
				{
					v3d.CameraView* v = (v3d.CameraView*)vp;
					byte[] img = v3d.Store.Get<byte[]>(v);
					if (v->m_scene == s && v->m_visible && img != null)
						using (Bitmap bmp = GrayBitmap(img, v->m_width, v->m_height))
							gr.DrawImage(bmp, 0, 0, Width, Height);
				}
				foreach (IntPtr gp in v3d.Store.Geos)
				{
					v3d.Geo* g = (v3d.Geo*)gp;
					float[] xyz = v3d.Store.Get<float[]>(g);
					if (g->m_scene == s && g->m_visible && xyz != null)
						PaintPoints(gr, s, g, xyz, size);
				}
				if (!s->m_logoDisabled)
					gr.DrawString("v3d", Font, Brushes.Gray, Width - 40, Height - 20);
			}
			foreach (IntPtr cp in v3d.Store.Canvases)
			{
				v3d.Canvas* c = (v3d.Canvas*)cp;
				if (c->m_clientWnd != Handle)
					continue;
				foreach (IntPtr[] d in v3d.Store.Get<List<IntPtr[]>>(c))
				{
					List<Point> pts = ((v3d.Polygon*)d[0])->Points();
					v3d.Color4ub* col = (v3d.Color4ub*)d[1];
					if (pts.Count > 1)
						using (Pen pen = new Pen(Color.FromArgb(col->a, col->r, col->g, col->b)))
							gr.DrawPolygon(pen, pts.ToArray());
				}
			}
		}

		// points seen from above, shaded by height or colored by the texture
		private void PaintPoints(Graphics gr, v3d.ExtendedScene* s, v3d.Geo* g, float[] xyz, int size)
		{
			float x0 = float.MaxValue, y0 = float.MaxValue, z0 = float.MaxValue;
			float x1 = float.MinValue, y1 = float.MinValue, z1 = float.MinValue;
			for (int i = 0; i + 2 < xyz.Length; i += 3)
			{
				x0 = Math.Min(x0, xyz[i]); x1 = Math.Max(x1, xyz[i]);
				y0 = Math.Min(y0, xyz[i + 1]); y1 = Math.Max(y1, xyz[i + 1]);
				z0 = Math.Min(z0, xyz[i + 2]); z1 = Math.Max(z1, xyz[i + 2]);
			}
			for (int i = 0; i + 2 < xyz.Length; i += 3)
			{
				int gray = g->m_texture != null
					? g->m_texture->sample((xyz[i] - x0) / Math.Max(x1 - x0, 1e-6f), (y1 - xyz[i + 1]) / Math.Max(y1 - y0, 1e-6f))
					: 80 + (int)(175 * (xyz[i + 2] - z0) / Math.Max(z1 - z0, 1e-6f));
				float px = Width / 2 + (xyz[i] - s->m_centerX) * s->m_scale * size;
				float py = Height / 2 - (xyz[i + 1] - s->m_centerY) * s->m_scale * size;
				using (SolidBrush b = new SolidBrush(Color.FromArgb(gray, gray, gray)))
					gr.FillRectangle(b, px, py, 2, 2);
			}
		}

		private static Bitmap GrayBitmap(byte[] gray, int width, int height)
		{
			Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bmp.PixelFormat);
			byte[] row = new byte[bd.Stride];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
					row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = gray[y * width + x];
				Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, bd.Stride);
			}
			bmp.UnlockBits(bd);
			return bmp;
		}
	}
}
