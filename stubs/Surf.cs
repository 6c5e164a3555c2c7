// Stand-in for the fusion and measuring engine (surf). ShapeFusion keeps the shapes handed to it
// (name, x,y,z points, visibility) and writes and reads them as a project file. Measure is the same
// engine seen through its measuring calls (one address serves as ShapeFusion* and Measure*, as a
// Measure begins with its ShapeFusion): test and reference object, a comparison computed from the
// two shapes' points, reference markers and A-B distances. The visible shapes are drawn as v3d
// point geometry into the fusion view (view mode 0). The stand-in has no picking in the 3D view,
// so a new marker or distance is placed at once on points of the shapes (see Farthest).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace surf
{
	public unsafe struct ShapeFusion
	{
		private int m_nextShapeId;
		private v3d.ExtendedScene* m_scene;

		internal class FusedShape
		{
			public int Id;
			public string Name;
			public bool Visible;
			public float[] Points;
		}

		internal class Pick
		{
			public float[] P;
			public bool Selected;
		}

		/// <summary>Managed data of one engine, keyed by its address.</summary>
		internal class Data
		{
			public List<FusedShape> Shapes = new List<FusedShape>();
			public List<Pick> Markers = new List<Pick>();
			public List<Pick> Distances = new List<Pick>();
			public List<IntPtr> Geos = new List<IntPtr>();
			public int MarkersVersion;
			public int DistancesVersion;
		}

		internal static Dictionary<IntPtr, Data> s_data = new Dictionary<IntPtr, Data>();

		internal static Data Of(void* p)
		{
			lock (s_data)
			{
				return s_data[(IntPtr)p];
			}
		}

		public static void Destroy(ShapeFusion* sf)
		{
			foreach (IntPtr g in Of(sf).Geos)
			{
				v3d.Geo.Destroy((v3d.Geo*)g);
			}
			if (sf->m_scene != null)
			{
				v3d.ExtendedScene.Destroy(sf->m_scene);
			}
			lock (s_data)
			{
				s_data.Remove((IntPtr)sf);
			}
			Marshal.FreeHGlobal((IntPtr)sf);
		}

		/// <summary>Adds a shape (x,y,z triples), visible; returns its index.</summary>
		public static int AddShape(ShapeFusion* sf, string name, float[] points)
		{
			List<FusedShape> shapes = Of(sf).Shapes;
			shapes.Add(new FusedShape { Id = sf->m_nextShapeId++, Name = name, Visible = true, Points = points });
			return shapes.Count - 1;
		}

		public static int GetShapeCount(ShapeFusion* sf)
		{
			return Of(sf).Shapes.Count;
		}

		public static string GetShapeName(ShapeFusion* sf, int index)
		{
			return Of(sf).Shapes[index].Name;
		}

		/// <summary>The id a shape keeps while shapes come and go (test and reference are ids).</summary>
		public static int GetShapeId(ShapeFusion* sf, int index)
		{
			return Of(sf).Shapes[index].Id;
		}

		/// <summary>The index of the shape with this id, -1 if there is none.</summary>
		public static int GetShapeIndex(ShapeFusion* sf, int id)
		{
			return Of(sf).Shapes.FindIndex(s => s.Id == id);
		}

		public static bool IsShapeVisible(ShapeFusion* sf, int index)
		{
			return Of(sf).Shapes[index].Visible;
		}

		public static void SetShapeVisible(ShapeFusion* sf, int index, bool visible)
		{
			Of(sf).Shapes[index].Visible = visible;
		}

		/// <summary>Draws the visible shapes into the fusion view (view mode 0) of clientWnd.</summary>
		public static void Render(ShapeFusion* sf, IntPtr clientWnd)
		{
			Data d = Of(sf);
			if (sf->m_scene == null)
			{
				sf->m_scene = v3d.ExtendedScene.Create(clientWnd, 0);
			}
			foreach (IntPtr g in d.Geos)
			{
				v3d.Geo.Destroy((v3d.Geo*)g);
			}
			d.Geos.Clear();
			foreach (FusedShape s in d.Shapes)
			{
				if (s.Visible)
				{
					v3d.Geo* g = v3d.Geo.Create(sf->m_scene);
					g->setPoints(s.Points);
					d.Geos.Add((IntPtr)g);
				}
			}
			sf->m_scene->fitView();
			sf->m_scene->update();
		}

		/// <summary>Removes every shape, marker and distance.</summary>
		public static void Clear(ShapeFusion* sf)
		{
			Data d = Of(sf);
			d.Shapes.Clear();
			d.Markers.Clear();
			d.Distances.Clear();
			d.MarkersVersion++;
			d.DistancesVersion++;
		}

		/// <summary>
		/// Writes the shapes; one '>' goes to the console per shape and one at the end (progress).
		/// </summary>
		public static ixmelix.ErrorCode SaveProject(ShapeFusion* sf, string fileName)
		{
			try
			{
				using (BinaryWriter w = new BinaryWriter(File.Create(fileName)))
				{
					List<FusedShape> shapes = Of(sf).Shapes;
					w.Write("surf.ShapeFusion 1");
					w.Write(shapes.Count);
					foreach (FusedShape s in shapes)
					{
						w.Write(s.Name);
						w.Write(s.Visible);
						w.Write(s.Points.Length);
						foreach (float f in s.Points)
						{
							w.Write(f);
						}
						Console.Out.Write('>');
					}
				}
				Console.Out.Write('>');
				return ixmelix.ErrorCode.OK;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Project save error: " + ex.Message);
				return ixmelix.ErrorCode.ProjectFileError;
			}
		}

		/// <summary>Adds the shapes of a project file; nothing is added when the file is bad.</summary>
		public static ixmelix.ErrorCode LoadProject(ShapeFusion* sf, string fileName)
		{
			try
			{
				List<FusedShape> read = new List<FusedShape>();
				using (BinaryReader r = new BinaryReader(File.OpenRead(fileName)))
				{
					if (r.ReadString() != "surf.ShapeFusion 1")
					{
						return ixmelix.ErrorCode.ProjectFileError;
					}
					for (int n = r.ReadInt32(); n > 0; n--)
					{
						FusedShape s = new FusedShape { Name = r.ReadString(), Visible = r.ReadBoolean() };
						s.Points = new float[r.ReadInt32()];
						for (int i = 0; i < s.Points.Length; i++)
						{
							s.Points[i] = r.ReadSingle();
						}
						read.Add(s);
					}
				}
				foreach (FusedShape s in read)
				{
					s.Id = sf->m_nextShapeId++;
					Of(sf).Shapes.Add(s);
				}
				Console.Out.Write('>');
				return ixmelix.ErrorCode.OK;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Project load error: " + ex.Message);
				return ixmelix.ErrorCode.ProjectFileError;
			}
		}

		internal static double Dist(float[] a, int i, float[] b, int j)
		{
			double dx = a[i] - b[j], dy = a[i + 1] - b[j + 1], dz = a[i + 2] - b[j + 2];
			return Math.Sqrt(dx * dx + dy * dy + dz * dz);
		}

		/// <summary>Distance from point i of a to the nearest point of b.</summary>
		internal static double Nearest(float[] a, int i, float[] b, out int nearest)
		{
			double min = double.MaxValue;
			nearest = -1;
			for (int j = 0; j + 2 < b.Length; j += 3)
			{
				double d = Dist(a, i, b, j);
				if (d < min)
				{
					min = d;
					nearest = j;
				}
			}
			return min;
		}

		internal static float[] Centroid(float[] pts)
		{
			float[] c = new float[3];
			for (int i = 0; i < pts.Length; i++)
			{
				c[i % 3] += pts[i] * 3 / pts.Length;
			}
			return c;
		}

		/// <summary>
		/// The point of pts farthest from all the given points (the largest nearest distance), null
		/// when pts is empty.
		/// </summary>
		internal static float[] Farthest(float[] pts, List<float[]> from)
		{
			float[] all = new float[from.Count * 3];
			for (int k = 0; k < from.Count; k++)
			{
				Array.Copy(from[k], 0, all, k * 3, 3);
			}
			double best = -1;
			float[] p = null;
			for (int i = 0; i + 2 < pts.Length; i += 3)
			{
				int j;
				double d = Nearest(pts, i, all, out j);
				if (d > best)
				{
					best = d;
					p = new float[] { pts[i], pts[i + 1], pts[i + 2] };
				}
			}
			return p;
		}
	}

	public unsafe struct Measure
	{
		private ShapeFusion m_shapeFusion;
		private int m_testIndex;
		private int m_referenceIndex;
		private double m_tolerance;

		public static Measure* Create()
		{
			Measure* m = (Measure*)Marshal.AllocHGlobal(sizeof(Measure));
			*m = new Measure();
			m->m_testIndex = -1;
			m->m_referenceIndex = -1;
			lock (ShapeFusion.s_data)
			{
				ShapeFusion.s_data[(IntPtr)m] = new ShapeFusion.Data();
			}
			return m;
		}

		public static void SetComparisonTolerance(Measure* m, double tolerance)
		{
			m->m_tolerance = tolerance;
		}

		public static int GetTestIndex(Measure* m)
		{
			return m->m_testIndex;
		}

		public static void SetTestIndex(Measure* m, int index)
		{
			m->m_testIndex = index;
		}

		public static int GetReferenceIndex(Measure* m)
		{
			return m->m_referenceIndex;
		}

		public static void SetReferenceIndex(Measure* m, int index)
		{
			m->m_referenceIndex = index;
		}

		private static float[] PointsOf(Measure* m, int id)
		{
			int i = ShapeFusion.GetShapeIndex(&m->m_shapeFusion, id);
			return i < 0 ? null : ShapeFusion.Of(m).Shapes[i].Points;
		}

		/// <summary>
		/// Compares by nearest-point distances. mode 0: test points to the reference, 1: reference
		/// points to the test, 2: test points to a sphere of sphereRadius around the test's centroid.
		/// progress gets 0..1 and returns true to cancel. Returns the result text, null when cancelled
		/// or an object is missing.
		/// </summary>
		public static string Compare(Measure* m, int mode, double sphereRadius, Func<double, bool> progress)
		{
			float[] test = PointsOf(m, m->m_testIndex), reference = PointsOf(m, m->m_referenceIndex);
			float[] from = mode == 1 ? reference : test, to = mode == 1 ? test : reference;
			if (from == null || from.Length < 3 || (mode != 2 && to == null))
			{
				return null;
			}
			float[] c = ShapeFusion.Centroid(test);
			int n = from.Length / 3, within = 0;
			double sum = 0, max = 0;
			for (int k = 0; k < n; k++)
			{
				int j;
				double d = mode == 2 ? Math.Abs(ShapeFusion.Dist(from, k * 3, c, 0) - sphereRadius) : ShapeFusion.Nearest(from, k * 3, to, out j);
				sum += d;
				max = Math.Max(max, d);
				if (d <= m->m_tolerance)
				{
					within++;
				}
				if (k % 256 == 0 && progress((double)k / n))
				{
					return null;
				}
			}
			return string.Format(CultureInfo.CurrentCulture, "Mean {0:0.000}  Max {1:0.000}  Within {2:0.###}: {3:0.0} %",
				sum / n, max, m->m_tolerance, 100.0 * within / n);
		}

		/// <summary>Places a marker on the reference, at the point farthest from the other markers.</summary>
		public static void AddReferenceMarker(Measure* m)
		{
			float[] pts = PointsOf(m, m->m_referenceIndex);
			ShapeFusion.Data d = ShapeFusion.Of(m);
			List<float[]> from = d.Markers.ConvertAll(k => k.P);
			if (pts == null || pts.Length < 3)
			{
				return;
			}
			if (from.Count == 0)
			{
				from.Add(ShapeFusion.Centroid(pts));
			}
			d.Markers.Add(new ShapeFusion.Pick { P = ShapeFusion.Farthest(pts, from) });
			d.MarkersVersion++;
		}

		/// <summary>Deletes the selected markers.</summary>
		public static void DeleteReferenceMarkers(Measure* m)
		{
			ShapeFusion.Data d = ShapeFusion.Of(m);
			d.Markers.RemoveAll(k => k.Selected);
			d.MarkersVersion++;
		}

		/// <summary>Moves the markers (or only the selected ones) to the nearest point of the reference.</summary>
		public static void UpdateReferenceMarkers(Measure* m, bool selectedOnly)
		{
			float[] pts = PointsOf(m, m->m_referenceIndex);
			ShapeFusion.Data d = ShapeFusion.Of(m);
			if (pts == null || pts.Length < 3)
			{
				return;
			}
			foreach (ShapeFusion.Pick k in d.Markers)
			{
				int j;
				if (k.Selected || !selectedOnly)
				{
					ShapeFusion.Nearest(k.P, 0, pts, out j);
					Array.Copy(pts, j, k.P, 0, 3);
				}
			}
			d.MarkersVersion++;
		}

		/// <summary>
		/// Adds an A-B distance on the visible shapes: A is the point farthest from the earlier A
		/// points (the first from the centroid), B the point farthest from A.
		/// </summary>
		public static void AddDistanceA(Measure* m)
		{
			ShapeFusion.Data d = ShapeFusion.Of(m);
			List<float> visible = new List<float>();
			foreach (ShapeFusion.FusedShape s in d.Shapes)
			{
				if (s.Visible)
				{
					visible.AddRange(s.Points);
				}
			}
			float[] pts = visible.ToArray();
			if (pts.Length < 3)
			{
				return;
			}
			List<float[]> from = d.Distances.ConvertAll(k => k.P);
			if (from.Count == 0)
			{
				from.Add(ShapeFusion.Centroid(pts));
			}
			float[] a = ShapeFusion.Farthest(pts, from);
			float[] b = ShapeFusion.Farthest(pts, new List<float[]> { a });
			d.Distances.Add(new ShapeFusion.Pick { P = new float[] { a[0], a[1], a[2], b[0], b[1], b[2] } });
			d.DistancesVersion++;
		}

		/// <summary>Deletes the selected A-B distances.</summary>
		public static void DeleteDistanceA(Measure* m)
		{
			ShapeFusion.Data d = ShapeFusion.Of(m);
			d.Distances.RemoveAll(k => k.Selected);
			d.DistancesVersion++;
		}

		/// <summary>Changes whenever markers are added, deleted or moved.</summary>
		public static int GetReferenceMarkersVersion(Measure* m)
		{
			return ShapeFusion.Of(m).MarkersVersion;
		}

		/// <summary>Each marker's x,y,z.</summary>
		public static float[][] GetReferenceMarkers(Measure* m)
		{
			return ShapeFusion.Of(m).Markers.ConvertAll(k => (float[])k.P.Clone()).ToArray();
		}

		public static void SelectReferenceMarker(Measure* m, int index, bool selected)
		{
			ShapeFusion.Of(m).Markers[index].Selected = selected;
		}

		/// <summary>Changes whenever A-B distances are added or deleted.</summary>
		public static int GetDistancesABVersion(Measure* m)
		{
			return ShapeFusion.Of(m).DistancesVersion;
		}

		/// <summary>Each distance's A and B (x,y,z each).</summary>
		public static float[][] GetDistancesAB(Measure* m)
		{
			return ShapeFusion.Of(m).Distances.ConvertAll(k => (float[])k.P.Clone()).ToArray();
		}

		public static void SelectDistanceAB(Measure* m, int index, bool selected)
		{
			ShapeFusion.Of(m).Distances[index].Selected = selected;
		}
	}
}
