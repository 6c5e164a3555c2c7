// Stand-in for the structured-light scanner device (scan: cameras + projector, its hardware
// setup and the capture engine SLScan), the turntable motor (plugin.IMotor) and the native
// helpers of the scanning UI (CSUtilities, StructuredLightUI_NonGCObjects, IXMELIX.NativeMethods).
// The cameras look at a virtual scene: a plate with a hemisphere on it. Patterns are computed
// from the pattern parameters; a capture decodes the phase-shift images of that scene into a
// depth grid, filtered by the parameters the scan was set up with.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace scan
{
	internal static class Scene
	{
		public const double Radius = 12; // hemisphere radius in grid cells

		// height in grid cells at (u, v) cells from the middle of the field
		public static double Height(double u, double v, bool plateOnly)
		{
			double r2 = Radius * Radius - u * u - v * v;
			return plateOnly || r2 <= 0 ? 0 : Math.Sqrt(r2);
		}

		public static double Albedo(double u, double v)
		{
			return 0.6 + 0.3 * Math.Cos(u * 0.4) * Math.Cos(v * 0.4);
		}

		// deterministic noise in [-0.5, 0.5]
		public static double Noise(int a, int b, int c)
		{
			uint h = (uint)(a * 73856093 ^ b * 19349663 ^ c * 83492791);
			h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
			return (h & 0xffff) / 65535.0 - 0.5;
		}

		public static unsafe T* Alloc<T>() where T : unmanaged
		{
			T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
			*p = default(T);
			return p;
		}
	}

	/// <summary>The cameras found by the hardware setup.</summary>
	public unsafe struct HardwareSetup
	{
		public int m_numCameras, m_numPhotoCameras;
		public bool m_camPropertiesLocked;

		public static HardwareSetup* Create() { return Scene.Alloc<HardwareSetup>(); }

		public static void Destroy(HardwareSetup* hw) { Marshal.FreeHGlobal((IntPtr)hw); }

		public void setCameras(int numCameras, int numPhotoCameras)
		{
			m_numCameras = numCameras;
			m_numPhotoCameras = numPhotoCameras;
		}

		public int getNumCameras() { return m_numCameras; }

		/// <summary>Locked camera properties: fixed exposure instead of auto exposure.</summary>
		public void lockCamProperties(bool locked) { m_camPropertiesLocked = locked; }
	}

	/// <summary>Cameras and projector.</summary>
	public unsafe struct StructuredLightScanner
	{
		public int m_numCameras, m_numPhotoCameras, m_flatPlateViews, m_frame;
		public bool m_camPropertiesLocked, m_camerasCalibrated, m_projectorCalibrated, m_livePaused;

		public static StructuredLightScanner* Create() { return Scene.Alloc<StructuredLightScanner>(); }

		public static void Destroy(StructuredLightScanner* sls) { Marshal.FreeHGlobal((IntPtr)sls); }

		/// <summary>Takes the cameras of the hardware setup; a new camera set needs a new calibration.</summary>
		public void setup(HardwareSetup* hw)
		{
			m_numCameras = hw->m_numCameras;
			m_numPhotoCameras = hw->m_numPhotoCameras;
			m_camPropertiesLocked = hw->m_camPropertiesLocked;
			m_flatPlateViews = 0;
			m_camerasCalibrated = false;
		}

		public int getNumCameras() { return m_numCameras; }

		public int getNumPhotoCameras() { return m_numPhotoCameras; }

		public bool isGrabbing() { return m_numCameras > 0 && !m_livePaused; }

		public void pauseLive() { m_livePaused = true; }

		/// <summary>Grabs a live image of the first camera (grabbing resumes); null without a camera.</summary>
		public byte[] grabLiveImage(int width, int height)
		{
			if (m_numCameras == 0)
				return null;
			m_livePaused = false;
			m_frame++;
			double[] lum = new double[width * height];
			double max = 1e-6;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					double u = (x - width / 2.0) * 64.0 / width, v = (y - height / 2.0) * 64.0 / width;
					double h = Scene.Height(u, v, false);
					double nz = h > 0 ? h / Scene.Radius : 1; // lit from the front
					double l = Scene.Albedo(u, v) * (0.3 + 0.7 * nz) + 0.02 * Scene.Noise(x, y, m_frame);
					lum[y * width + x] = l;
					max = Math.Max(max, l);
				}
			// auto exposure unless the camera properties are locked
			double gain = m_camPropertiesLocked ? 1 : 1 / max;
			byte[] img = new byte[width * height];
			for (int i = 0; i < img.Length; i++)
				img[i] = (byte)Math.Max(0, Math.Min(255, 255 * lum[i] * gain));
			return img;
		}

		public bool captureFlatPlateView()
		{
			if (m_numCameras == 0)
				return false;
			m_flatPlateViews++;
			return true;
		}

		/// <summary>Calibrates the cameras from the flat-plate views taken so far.</summary>
		public bool calibrateCameras(int minViews)
		{
			m_camerasCalibrated = m_numCameras > 0 && m_flatPlateViews >= minViews;
			return m_camerasCalibrated;
		}

		public void setProjectorCalibrated(bool calibrated) { m_projectorCalibrated = calibrated; }
	}

	/// <summary>The capture engine: pattern sequence, captured images and the decoded depth grid.</summary>
	public unsafe struct SLScan
	{
		public const int ProjectorWidth = 1024, ProjectorHeight = 768;
		const double CellPixels = 16, WorkingDistance = 400;

		// pattern parameters
		public bool m_psk, m_both, m_horizontal, m_inverse;
		public int m_minWavelength, m_shifts, m_symbolCount, m_shiftsPerLevel, m_noiseReduction, m_levels, m_patternCount;
		public double m_brightness, m_red, m_green, m_blue;
		// triangulation and filtering
		public int m_minContrast, m_smoothAverage;
		public bool m_reflectionFilter, m_removeCalibPlanes, m_extendedView, m_isBackground, m_backgroundRemoval,
			m_grabTexture, m_calibration;
		public double m_minAngle, m_gridSpace, m_qualityCheck, m_outlierRemoval, m_minDepth, m_maxDepth,
			m_depthThresFactor, m_backgroundEpsilon;
		// state
		public int m_captured, m_scanCount;
		public double m_phaseError;

		// a decoded scan; replaced as a whole, so the UI thread may read the last one meanwhile
		class Grid
		{
			public int W, H;
			public float[] Depth, Mod, Resid;
			public byte[] Tex;
		}

		// [0] the last scan, [1] the background scan
		static Dictionary<IntPtr, Grid[]> s_grids = new Dictionary<IntPtr, Grid[]>();

		Grid[] grids
		{
			get { fixed (SLScan* self = &this) return s_grids[(IntPtr)self]; }
		}

		public static SLScan* Create()
		{
			SLScan* s = Scene.Alloc<SLScan>();
			s_grids[(IntPtr)s] = new Grid[2];
			return s;
		}

		public static void Destroy(SLScan* s)
		{
			s_grids.Remove((IntPtr)s);
			Marshal.FreeHGlobal((IntPtr)s);
		}

		/// <summary>
		/// Sets the pattern sequence up; patternColor is "white", "red", "green" or "blue",
		/// brightness in percent. Images captured before are dropped.
		/// </summary>
		public void setPatternParameters(bool psk, bool bothOrientations, bool horizontal, int minWavelength, int shifts,
			int symbolCount, int shiftsPerLevel, bool inverse, int noiseReduction, string patternColor, int brightness)
		{
			m_psk = psk; m_both = bothOrientations; m_horizontal = horizontal; m_inverse = inverse;
			m_minWavelength = Math.Max(minWavelength, 2); m_shifts = Math.Max(shifts, 3);
			m_symbolCount = Math.Max(symbolCount, 2); m_shiftsPerLevel = Math.Max(shiftsPerLevel, 1);
			m_noiseReduction = noiseReduction;
			m_brightness = Math.Max(0, Math.Min(100, brightness)) / 100.0;
			m_red = patternColor == "white" || patternColor == "red" ? 1 : 0;
			m_green = patternColor == "white" || patternColor == "green" ? 1 : 0;
			m_blue = patternColor == "white" || patternColor == "blue" ? 1 : 0;
			// levels of the coarse code that number the wavelengths across the projector
			m_levels = (int)Math.Ceiling(Math.Log((double)ProjectorWidth / m_minWavelength) / Math.Log(psk ? m_symbolCount : 2));
			m_patternCount = PatternsPerOrientation() * (m_both ? 2 : 1);
			m_captured = 0;
		}

		public void setTriangulation(int minContrast, bool reflectionFilter, double minAngle, double gridSpace, bool calibration)
		{
			m_minContrast = minContrast; m_reflectionFilter = reflectionFilter; m_minAngle = minAngle;
			m_gridSpace = gridSpace; m_calibration = calibration;
		}

		/// <summary>
		/// Depths in mm from the scanner (a range with maxDepth <= minDepth is off); 0 turns quality
		/// check, outlier removal and smoothing off.
		/// </summary>
		public void setFiltering(int smoothAverage, double qualityCheck, double outlierRemoval, double minDepth, double maxDepth,
			bool removeCalibPlanes, double depthThresFactor, bool extendedView)
		{
			m_smoothAverage = smoothAverage; m_qualityCheck = qualityCheck; m_outlierRemoval = outlierRemoval;
			m_minDepth = minDepth; m_maxDepth = maxDepth; m_removeCalibPlanes = removeCalibPlanes;
			m_depthThresFactor = depthThresFactor; m_extendedView = extendedView;
		}

		/// <summary>A negative epsilon is chosen from the grid space.</summary>
		public void setBackground(bool isBackgroundScan, bool removal, double epsilon)
		{
			m_isBackground = isBackgroundScan; m_backgroundRemoval = removal;
			m_backgroundEpsilon = epsilon < 0 ? m_gridSpace / 2 : epsilon;
		}

		public void setTexture(bool grab) { m_grabTexture = grab; }

		int PatternsPerOrientation()
		{
			return m_shifts + m_levels * (m_psk ? m_shiftsPerLevel : (m_inverse ? 2 : 1));
		}

		public int getPatternCount() { return m_patternCount; }

		public bool needsTexture() { return m_grabTexture; }

		// intensity 0..1 of pattern i (within its orientation) at projector coordinate t
		double PatternValue(int i, double t)
		{
			if (i < m_shifts)
				return 0.5 + 0.5 * Math.Cos(2 * Math.PI * (t / m_minWavelength + (double)i / m_shifts));
			int j = i - m_shifts;
			if (m_psk)
			{
				double period = m_minWavelength * Math.Pow(m_symbolCount, j / m_shiftsPerLevel + 1);
				return 0.5 + 0.5 * Math.Cos(2 * Math.PI * (t / period + (double)(j % m_shiftsPerLevel) / m_shiftsPerLevel));
			}
			int n = (int)(t / m_minWavelength), gray = n ^ (n >> 1);
			int bit = (gray >> (m_levels - 1 - j / (m_inverse ? 2 : 1))) & 1;
			return m_inverse && j % 2 == 1 ? 1 - bit : bit;
		}

		/// <summary>
		/// The projector image (Bgr24, rows top down) of pattern index; a negative index gives
		/// full light, an index past the sequence gives black.
		/// </summary>
		public byte[] getPattern(int index, int width, int height)
		{
			byte[] px = new byte[width * height * 3];
			if (index >= m_patternCount)
				return px;
			int per = PatternsPerOrientation();
			bool horizontal = index >= 0 && (m_both ? index >= per : m_horizontal);
			int len = horizontal ? height : width;
			double[] profile = new double[len];
			for (int t = 0; t < len; t++)
				profile[t] = m_brightness * (index < 0 ? 1 : PatternValue(index % per, t * (double)ProjectorWidth / width));
			for (int y = 0, k = 0; y < height; y++)
				for (int x = 0; x < width; x++, k += 3)
				{
					double v = 255 * profile[horizontal ? y : x];
					px[k] = (byte)(v * m_blue);
					px[k + 1] = (byte)(v * m_green);
					px[k + 2] = (byte)(v * m_red);
				}
			return px;
		}

		/// <summary>Grabs the camera images of pattern index; patterns must come in order.</summary>
		public void capture(int index)
		{
			if (index == m_captured)
				m_captured++;
		}

		/// <summary>
		/// Decodes the captured sequence into the depth grid; false when the sequence is not
		/// complete or no point passes the contrast checks.
		/// </summary>
		public bool compute()
		{
			grids[0] = null;
			if (m_patternCount == 0 || m_captured < m_patternCount)
				return false;
			m_scanCount++;
			int w = m_extendedView ? 96 : 64, h = 48, n = m_shifts, valid = 0;
			float[] depth = new float[w * h], mods = new float[w * h], resids = new float[w * h];
			byte[] tex = m_grabTexture ? new byte[w * h] : null;
			double amp = m_brightness * (m_red + m_green + m_blue) / 3, noise = 0.01 / (1 + m_noiseReduction), errSum = 0;
			for (int v = 0; v < h; v++)
				for (int u = 0; u < w; u++)
				{
					int idx = v * w + u;
					double cu = u - w / 2.0, cv = v - h / 2.0;
					double height = Scene.Height(cu, cv, m_calibration || m_isBackground);
					double albedo = Scene.Albedo(cu, cv), angle = 15 + 10.0 * u / w;
					double tan = Math.Tan(angle * Math.PI / 180);
					// specular highlight on top of the hemisphere
					double spec = height > 0 ? 0.8 * m_brightness * Math.Pow(height / Scene.Radius, 40) : 0;
					double est = 0, mod = 1, resid = 0;
					bool saturated = false;
					int orientations = m_both ? 2 : 1;
					for (int o = 0; o < orientations; o++)
					{
						double pos = ((m_both ? o == 1 : m_horizontal) ? v : u) + height * tan;
						double phi = 2 * Math.PI * pos * CellPixels / m_minWavelength, s = 0, c = 0, mean = 0;
						double[] I = new double[n];
						for (int k = 0; k < n; k++)
						{
							I[k] = albedo * amp * (0.5 + 0.5 * Math.Cos(phi + 2 * Math.PI * k / n)) + spec +
								noise * Scene.Noise(idx, k + o * n, m_scanCount);
							saturated |= I[k] > 1;
							I[k] = Math.Min(1, I[k]);
							s += I[k] * Math.Sin(2 * Math.PI * k / n);
							c += I[k] * Math.Cos(2 * Math.PI * k / n);
							mean += I[k] / n;
						}
						double phiEst = Math.Atan2(-s, c), b = 2.0 / n * Math.Sqrt(s * s + c * c), r = 0;
						for (int k = 0; k < n; k++)
							r += Math.Pow(I[k] - mean - b * Math.Cos(phiEst + 2 * Math.PI * k / n), 2) / n;
						// the coarse code gives the number of the wavelength
						double order = Math.Round((phi - phiEst) / (2 * Math.PI));
						double posEst = (phiEst + 2 * Math.PI * order) * m_minWavelength / (2 * Math.PI * CellPixels);
						est += (posEst - (pos - height * tan)) / tan / orientations;
						errSum += Math.Abs(phiEst + 2 * Math.PI * order - phi) / (2 * Math.PI) / orientations;
						mod = Math.Min(mod, b);
						resid = Math.Max(resid, Math.Sqrt(r));
					}
					bool ok = mod * 255 >= m_minContrast && angle >= m_minAngle && !(saturated && m_reflectionFilter);
					depth[idx] = ok ? (float)(est * m_gridSpace) : float.NaN;
					mods[idx] = (float)mod;
					resids[idx] = (float)resid;
					if (tex != null)
						tex[idx] = (byte)(255 * Math.Min(1, albedo * m_brightness + spec));
					if (ok)
						valid++;
				}
			m_phaseError = errSum / (w * h);
			if (valid > 0)
				grids[0] = new Grid { W = w, H = h, Depth = depth, Mod = mods, Resid = resids, Tex = tex };
			return valid > 0;
		}

		/// <summary>Mean phase error of the last scan, in wavelengths.</summary>
		public double getPhaseError() { return m_phaseError; }

		public bool hasData() { return grids[0] != null; }

		public bool hasTexture() { return grids[0] != null && grids[0].Tex != null; }

		public bool hasBackground() { return grids[1] != null; }

		public void keepAsBackground() { grids[1] = grids[0]; }

		public void erase() { grids[0] = null; }

		/// <summary>The gray texture of the last scan (rows top down), or null.</summary>
		public byte[] getTexture(out int width, out int height)
		{
			Grid g = grids[0];
			width = g != null ? g.W : 0;
			height = g != null ? g.H : 0;
			return g != null ? g.Tex : null;
		}

		/// <summary>The points (x,y,z triples in mm) of the last scan that pass the filters set now.</summary>
		public float[] getPoints()
		{
			Grid d = grids[0], bg = grids[1];
			if (d == null)
				return new float[0];
			int w = d.W, h = d.H, r = m_smoothAverage;
			float[] z = (float[])d.Depth.Clone();
			if (r > 0)
				z = Average(d.Depth, w, h, r);
			List<float> pts = new List<float>();
			float[] nb = Average(z, w, h, 1);
			for (int v = 0; v < h; v++)
				for (int u = 0; u < w; u++)
				{
					int i = v * w + u;
					float zi = z[i], dist = (float)WorkingDistance - zi;
					if (float.IsNaN(zi) ||
						(m_outlierRemoval > 0 && Math.Abs(zi - nb[i]) > m_outlierRemoval) ||
						(m_qualityCheck > 0 && d.Resid[i] > m_qualityCheck * d.Mod[i]) ||
						(m_maxDepth > m_minDepth && (dist < m_minDepth || dist > m_maxDepth)) ||
						(m_removeCalibPlanes && zi < m_depthThresFactor * m_gridSpace) ||
						(m_backgroundRemoval && !m_isBackground && bg != null && bg.Depth.Length == z.Length &&
							Math.Abs(zi - bg.Depth[i]) < m_backgroundEpsilon))
						continue;
					pts.Add((float)((u - w / 2.0) * m_gridSpace));
					pts.Add((float)((h / 2.0 - v) * m_gridSpace));
					pts.Add(zi);
				}
			return pts.ToArray();
		}

		// box average over the valid values in a (2r+1)^2 window
		static float[] Average(float[] z, int w, int h, int r)
		{
			float[] a = new float[z.Length];
			for (int v = 0; v < h; v++)
				for (int u = 0; u < w; u++)
				{
					double sum = 0;
					int cnt = 0;
					for (int y = Math.Max(0, v - r); y <= Math.Min(h - 1, v + r); y++)
						for (int x = Math.Max(0, u - r); x <= Math.Min(w - 1, u + r); x++)
							if (!float.IsNaN(z[y * w + x]))
							{
								sum += z[y * w + x];
								cnt++;
							}
					a[v * w + u] = float.IsNaN(z[v * w + u]) || cnt == 0 ? float.NaN : (float)(sum / cnt);
				}
			return a;
		}
	}
}

namespace plugin
{
	/// <summary>The turntable motor: keeps its angle and turns by what it is asked; it can tilt.</summary>
	public unsafe struct IMotor
	{
		public double m_angle;
		public bool m_tilted;

		public static IMotor* Create() { return scan.Scene.Alloc<IMotor>(); }

		public static void Destroy(IMotor* motor) { Marshal.FreeHGlobal((IntPtr)motor); }

		public void rotate(double degrees) { m_angle = (m_angle + degrees) % 360; }

		public bool canTilt() { return true; }

		public void setTilted(bool tilted) { m_tilted = tilted; }
	}
}

namespace IXMELIX
{
	/// <summary>The native block of StructuredLightUI (312 bytes): the capture engine first.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 312)]
	public unsafe struct StructuredLightUI_NonGCObjects
	{
		public scan.SLScan* m_scan;
	}

	public static unsafe class CSUtilities
	{
		public static void* @new(ulong size) { return (void*)Marshal.AllocHGlobal((IntPtr)(long)size); }

		public static void delete(void* p, ulong size) { Marshal.FreeHGlobal((IntPtr)p); }

		public static StructuredLightUI_NonGCObjects* ConstructNonGCObjects(StructuredLightUI_NonGCObjects* objects)
		{
			objects->m_scan = scan.SLScan.Create();
			return objects;
		}

		public static void DestructNonGCObjects(StructuredLightUI_NonGCObjects* objects)
		{
			scan.SLScan.Destroy(objects->m_scan);
			objects->m_scan = null;
		}
	}

	public static unsafe class NativeMethods
	{
		// the processor idle state is kept here; the system is not changed
		static bool s_processorIdleStateEnabled = true;

		/// <summary>Switches the 3D view of clientWnd to a view mode (1 = scan view, 0 = fusion view).</summary>
		public static void SetViewMode(IntPtr clientWnd, int mode)
		{
			V3dView view = Control.FromHandle(clientWnd) as V3dView;
			if (view != null)
			{
				view.ViewMode = mode;
				view.Invalidate();
			}
		}

		public static void PauseLiveView(scan.StructuredLightScanner* sls) { sls->pauseLive(); }

		public static bool IsProjectorCalibrated(scan.StructuredLightScanner* sls) { return sls->m_projectorCalibrated; }

		public static bool IsProcessorIdleStateEnabled() { return s_processorIdleStateEnabled; }

		public static void SetProcessorIdleStateEnabled(bool enabled) { s_processorIdleStateEnabled = enabled; }
	}
}
