/*
 * Finds repeated outline pieces so they can be stored once and reused, and runs the work against
 * CorelDRAW's COM objects on a suitable thread. NodeOptimizerReuse.Plan walks a NodeSnapshot's
 * shapes and cuts each outline into subpaths when allowed. It groups pieces whose non-coordinate
 * columns and style match exactly and whose shapes differ by no more than the tolerance after
 * moving to a common start point. The result is a NodeReusePlan whose properties sum node counts.
 * NodeExecution chooses between the host's own dispatcher and a shared STA worker from NodeSta,
 * which keeps a COM message filter registered for its whole lifetime.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml.Linq;
using Corel.Interop.VGCore;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using CdrSpotOutline.Nodes;
namespace CdrSpotOutline.Nodes
{
    public sealed class NodeReusePlan
	{
		/// <summary>
		/// Counts only groups with two or more pieces, because a single-piece group gains nothing
		/// from a shared definition.
		/// </summary>
		public int DefinitionCount
		{
			get
			{
				return Groups.Count(g => g.Pieces.Count > 1);
			}
		}

		public int DefinitionNodes
		{
			get
			{
				// Each shared group is charged once, for its master's nodes, however many pieces
				// point at it.
				return Groups.Where(g => g.Pieces.Count > 1).Sum(g => g.Master.Nodes);
			}
		}

		public int OrdinaryNodes
		{
			get
			{
				return Groups.Where(g => g.Pieces.Count == 1).Sum(g => g.Master.Nodes);
			}
		}

		public int StoredNodes
		{
			get
			{
				return DefinitionNodes + OrdinaryNodes;
			}
		}

		/// <summary>
		/// Node total if every piece kept its own outline. Comparing it with StoredNodes shows the
		/// saving: three pieces of 10 nodes in one group give 30 expanded against 10 stored.
		/// </summary>
		public int ExpandedNodes
		{
			get
			{
				return Pieces.Sum(p => p.Nodes);
			}
		}

		public int Instances
		{
			get
			{
				return Groups.Where(g => g.Pieces.Count > 1).Sum(g => g.Pieces.Count);
			}
		}

		public int SplitObjects
		{
			get
			{
				// Counts distinct source shapes that were cut into subpaths (Path >= 0) and have
				// at least one piece in a shared group.
				return Pieces.Where(p => p.Path >= 0 && p.Group.Pieces.Count > 1).Select(p => p.Owner).Distinct().Count();
			}
		}

		public double MaximumDeviation { get; internal set; }

		internal readonly List<NodeReusePiece> Pieces = new List<NodeReusePiece>();
		internal readonly List<NodeReuseGroup> Groups = new List<NodeReuseGroup>();
	}

	public static class NodeOptimizerReuse
	{
		internal const double HostPrecision = 0.00015D;

		/// <summary>
		/// Exact equality is required on columns 2 to 4 of each element. The point in columns 0 and
		/// 1 may drift by up to HostPrecision in straight-line distance, with no shift applied.
		/// </summary>
		internal static bool SameGeometry(double[][] a, double[][] b)
		{
			if (a.Length != b.Length)
			{
				return false;
			}
			for (int i = 0; i < a.Length; i++)
			{
				for (int j = 2; j < 5; j++)
				{
					if (a[i][j] != b[i][j])
					{
						return false;
					}
				}
				if (Math.Sqrt(Math.Pow(a[i][0] - b[i][0], 2D) + Math.Pow(a[i][1] - b[i][1], 2D)) > HostPrecision)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Yields runs of elements; a new run starts at each element after the first whose column 2
		/// is 0. The first element always opens a run whatever its value, so column-2 values
		/// 0,1,1,0,1 give runs of 3 and 2. Empty data yields nothing.
		/// </summary>
		internal static IEnumerable<double[][]> Paths(double[][] data)
		{
			int i = 0;
			while (i < data.Length)
			{
				int end = i + 1;
				while (end < data.Length && data[end][2] != 0D)
				{
					end++;
				}
				yield return data.Skip(i).Take(end - i).ToArray();
				i = end;
			}
			yield break;
		}

		internal static int Count(double[][] data)
		{
			// Per run, elements whose column 2 is 3 are not counted, and one is subtracted when
			// bit 8 of the first element's column 4 is set. A run of 4 with one such element and
			// that bit set counts 4 - 1 - 1 = 2.
			return Paths(data).Sum(p => p.Count(e => e[2] != 3D) - (((int)p[0][4] & 8) != 0 ? 1 : 0));
		}

		internal static double[][] Translate(double[][] data, double x, double y)
		{
			// Returns new element arrays, so the input is left unchanged.
			return data.Select(e => new double[] { e[0] + x, e[1] + y, e[2], e[3], e[4] }).ToArray();
		}

		/// <summary>
		/// The candidate is shifted so its first point sits on the master's first point, and the
		/// result is the largest remaining point distance. Master points (0,0),(1,0) against
		/// (5,5),(6,5.1) give 0.1. Both arrays need at least one element, and any mismatch outside
		/// the coordinates gives infinity.
		/// </summary>
		internal static double Difference(double[][] master, double[][] candidate)
		{
			if (master.Length != candidate.Length)
			{
				return double.PositiveInfinity;
			}
			double offsetX = candidate[0][0] - master[0][0];
			double offsetY = candidate[0][1] - master[0][1];
			double maximum = 0D;
			for (int i = 0; i < master.Length; i++)
			{
				for (int j = 2; j < 5; j++)
				{
					if (master[i][j] != candidate[i][j])
					{
						return double.PositiveInfinity;
					}
				}
				double dx = candidate[i][0] - master[i][0] - offsetX;
				double dy = candidate[i][1] - master[i][1] - offsetY;
				maximum = Math.Max(maximum, Math.Sqrt(dx * dx + dy * dy));
			}
			return maximum;
		}

		public static NodeReusePlan Plan(NodeSnapshot snapshot, double tolerance, CancellationToken token)
		{
			// The lower bound keeps the tolerance above HostPrecision, which is added to every
			// deviation below.
			if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0.0002D || tolerance > 1D)
			{
				throw new ArgumentOutOfRangeException("tolerance", "符号模式的轮廓误差需为 0.0002–1 mm。");
			}
			NodeReusePlan result = new NodeReusePlan();
			Dictionary<string, List<NodeReuseGroup>> tolerant = new Dictionary<string, List<NodeReuseGroup>>(StringComparer.Ordinal);
			for (int s = 0; s < snapshot.Shapes.Count; s++)
			{
				token.ThrowIfCancellationRequested();
				NodeShape shape = snapshot.Shapes[s];
				// A non-splittable shape stays one piece, and such pieces get Path -1 below so
				// they are not counted as split.
				double[][][] paths = shape.CanSplit ? Paths(shape.Plan.Before).ToArray() : new double[][][] { shape.Plan.Before };
				for (int p = 0; p < paths.Length; p++)
				{
					token.ThrowIfCancellationRequested();
					double[][] path = paths[p];
					NodeReusePiece piece = new NodeReusePiece
					{
						Owner = s,
						Path = paths.Length > 1 ? p : -1,
						Before = path,
						After = path,
						Nodes = Count(path)
					};
					result.Pieces.Add(piece);
					// The key holds the style and every non-coordinate column in order, so only
					// pieces with the same structure and style are ever compared by Difference.
					string exact = shape.Style + "|" + string.Join(";", path.Select(e =>
						e[2].ToString(CultureInfo.InvariantCulture) + "," + e[3].ToString() + "," + e[4].ToString()));
					NodeReuseGroup group = null;
					double group_deviation = 0D;
					List<NodeReuseGroup> candidates;
					// Only symbol-eligible shapes look for a match or are registered as
					// candidates; other shapes always get a group of their own.
					if (shape.SymbolEligible && tolerant.TryGetValue(exact, out candidates))
					{
						foreach (NodeReuseGroup candidate_group in candidates)
						{
							token.ThrowIfCancellationRequested();
							double deviation = Difference(candidate_group.Master.Before, path);
							// HostPrecision is added so the host's coordinate rounding stays
							// within the limit. With tolerance 0.01, a deviation of 0.009 matches
							// (0.00915), but 0.0099 does not (0.01005). The first group that fits
							// wins, even if a later one fits better.
							if (deviation + NodeOptimizerReuse.HostPrecision <= tolerance)
							{
								group = candidate_group;
								group_deviation = deviation + NodeOptimizerReuse.HostPrecision;
								break;
							}
						}
					}
					if (group == null)
					{
						group = new NodeReuseGroup();
						result.Groups.Add(group);
						if (shape.SymbolEligible)
						{
							List<NodeReuseGroup> list;
							if (!tolerant.TryGetValue(exact, out list))
							{
								tolerant[exact] = list = new List<NodeReuseGroup>();
							}
							list.Add(group);
						}
					}
					else
					{
						double[][] master = group.Master.Before;
						// The matched piece's outline becomes the master moved to the piece's own
						// start point, so a reused piece keeps its place.
						piece.After = Translate(master, path[0][0] - master[0][0], path[0][1] - master[0][1]);
						result.MaximumDeviation = Math.Max(result.MaximumDeviation, group_deviation);
					}
					piece.Group = group;
					group.Pieces.Add(piece);
				}
			}
			return result;
		}
	}

	internal sealed class NodeExecution
	{
		/// <summary>
		/// When the application window belongs to this process, the dispatcher of the constructing
		/// thread is taken as the host. Otherwise host stays null and work goes to NodeSta.
		/// </summary>
		internal NodeExecution(object application)
		{
			Corel.Interop.VGCore.Application corel = application as Corel.Interop.VGCore.Application;
			if (corel != null)
			{
				uint process;
				GetWindowThreadProcessId(new IntPtr(corel.AppWindow.Handle), out process);
				if (process == Process.GetCurrentProcess().Id)
				{
					host = Dispatcher.CurrentDispatcher;
				}
			}
		}

		internal bool IsHostThread
		{
			get
			{
				return host != null && host.CheckAccess();
			}
		}

		internal Task<T> Run<T>(Func<T> work)
		{
			// On the host, work is queued at Background priority so input and rendering already
			// queued run first.
			return host == null ? NodeSta.Run(work) : host.InvokeAsync(work, DispatcherPriority.Background).Task;
		}

		/// <summary>
		/// Does nothing off the host thread. On it, it runs a nested message loop until a
		/// Background-priority item queued now gets its turn, so higher-priority pending messages
		/// are handled first.
		/// </summary>
		internal void Respond()
		{
			if (!IsHostThread)
			{
				return;
			}
			DispatcherFrame frame = new DispatcherFrame();
			host.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
			Dispatcher.PushFrame(frame);
		}

		[DllImport("user32.dll")]
		private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint process);

		private readonly Dispatcher host;
	}

	/// <summary>
	/// Disables the application window for as long as the lock lives. Dispose re-enables it only if
	/// this lock was the one that disabled it, so a window that was already disabled stays
	/// disabled.
	/// </summary>
	internal sealed class NodeHostLock : IDisposable
	{
		internal NodeHostLock(Corel.Interop.VGCore.Application application)
		{
			handle = new IntPtr(application.AppWindow.Handle);
			wasEnabled = IsWindowEnabled(handle);
			if (wasEnabled)
			{
				EnableWindow(handle, false);
			}
		}

		public void Dispose()
		{
			if (wasEnabled)
			{
				EnableWindow(handle, true);
			}
		}

		[DllImport("user32.dll")]
		private static extern bool EnableWindow(IntPtr handle, bool enable);

		[DllImport("user32.dll")]
		private static extern bool IsWindowEnabled(IntPtr handle);

		private readonly IntPtr handle;
		private readonly bool wasEnabled;
	}

	internal static class NodeSta
	{
		/// <summary>
		/// Blocks the caller until the new STA thread reports its dispatcher. The filter is
		/// registered on that thread before the dispatcher runs and removed there when
		/// Dispatcher.Run returns.
		/// </summary>
		private static Dispatcher Start()
		{
			TaskCompletionSource<Dispatcher> ready = new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
			Thread worker = new Thread(new ThreadStart(delegate
			{
				try
				{
					using (new NodeComFilter())
					{
						ready.SetResult(Dispatcher.CurrentDispatcher);
						Dispatcher.Run();
					}
				}
				catch (Exception ex)
				{
					ready.TrySetException(ex);
				}
			}))
			{
				// A background thread, so this worker does not keep the process alive at exit.
				IsBackground = true,
				Name = "Node optimizer"
			};
			worker.SetApartmentState(ApartmentState.STA);
			worker.Start();
			return ready.Task.GetAwaiter().GetResult();
		}

		/// <summary>
		/// Continuations run asynchronously so awaiting code does not take over the worker thread.
		/// OperationCanceledException becomes a canceled task rather than a faulted one.
		/// </summary>
		internal static Task<T> Run<T>(Func<T> work)
		{
			TaskCompletionSource<T> result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			worker.Value.BeginInvoke(new Action(delegate
			{
				try
				{
					result.SetResult(work());
				}
				catch (OperationCanceledException)
				{
					result.SetCanceled();
				}
				catch (Exception ex)
				{
					result.SetException(ex);
				}
			}), Array.Empty<object>());
			return result.Task;
		}

		/// <summary>
		/// Lazy creates one worker for the whole process, on the first Run call.
		/// </summary>
		private static readonly Lazy<Dispatcher> worker = new Lazy<Dispatcher>(Start);
	}

	/// <summary>
	/// The OLE IMessageFilter contract that CoRegisterMessageFilter takes.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000016-0000-0000-C000-000000000046")]
	internal interface INodeMessageFilter
	{
		[PreserveSig] int HandleInComingCall(int type, IntPtr caller, int tick, IntPtr info);
		[PreserveSig] int RetryRejectedCall(IntPtr callee, int tick, int reject);
		[PreserveSig] int MessagePending(IntPtr callee, int tick, int pending);
	}

	internal sealed class NodeComFilter : INodeMessageFilter, IDisposable
	{
		internal NodeComFilter()
		{
			CoRegisterMessageFilter(this, out old);
		}

		public int HandleInComingCall(int type, IntPtr caller, int tick, IntPtr info)
		{
			// 0 is SERVERCALL_ISHANDLED, so every incoming call is accepted.
			return 0;
		}

		public int RetryRejectedCall(IntPtr callee, int tick, int reject)
		{
			// When the callee answers SERVERCALL_RETRYLATER (2), the call is retried after 100 ms
			// until 10 seconds have passed. After that, or on any other rejection, -1 cancels the
			// call.
			return reject == 2 && tick < 10000 ? 100 : -1;
		}

		public int MessagePending(IntPtr callee, int tick, int pending)
		{
			// 2 is PENDINGMSG_WAITDEFPROCESS, which lets default processing of pending messages
			// continue during an outgoing call.
			return 2;
		}

		/// <summary>
		/// Puts back the filter that was active before. COM filters are per thread, so this has to
		/// run on the thread that made this object.
		/// </summary>
		public void Dispose()
		{
			INodeMessageFilter ignored;
			CoRegisterMessageFilter(old, out ignored);
		}

		[DllImport("ole32.dll")]
		private static extern int CoRegisterMessageFilter(INodeMessageFilter filter, out INodeMessageFilter old);

		private readonly INodeMessageFilter old;
	}

	public sealed class NodeShape
	{
		internal Corel.Interop.VGCore.Shape Shape;
		internal string Style;
		internal bool SymbolEligible;
		internal bool CanSplit;
		internal int ParentId;
		internal int Order;

		public NodePlan Plan { get; internal set; }
	}

	public sealed class NodeSnapshot
	{
		internal Corel.Interop.VGCore.Document Document;
		internal int Page;
		internal int[] Selection;

		public string Name { get; internal set; }

		public List<NodeShape> Shapes { get; } = new List<NodeShape>();

		public int Before
		{
			get { return Shapes.Sum(s => s.Plan.BeforeCount); }
		}

		public int After
		{
			get { return Shapes.Sum(s => s.Plan.AfterCount); }
		}

		public double Deviation
		{
			// Returns 0 for an empty snapshot, because Max throws on an empty sequence.
			get { return Shapes.Count == 0 ? 0 : Shapes.Max(s => s.Plan.MaximumDeviation); }
		}

		public bool HasChanges
		{
			// In Symbols mode a change means at least one piece joined a shared group. In other
			// modes it means the node count went down.
			get { return Mode == NodeOptimizationMode.Symbols ? Reuse != null && Reuse.Instances > 0 : After < Before; }
		}

		public double Tolerance { get; internal set; }

		public bool ProtectCorners { get; internal set; }

		public NodeOptimizationMode Mode { get; internal set; }

		public NodeReusePlan Reuse { get; internal set; }

		public int Skipped { get; internal set; }
	}
}
