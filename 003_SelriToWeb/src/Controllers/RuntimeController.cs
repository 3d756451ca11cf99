using System.Runtime;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Live runtime figures for the "Diagnostics" admin screen: the .NET garbage collector's memory
/// accounting, the process, the thread pool, and the portal's own live-state tables.
/// </summary>
[ApiController]
[Route("api/v1/runtime")]
[Authorize(Roles = "Admin")]
public class RuntimeController : ControllerBase
{
  private readonly ChatPortalService _portal;

  public RuntimeController(ChatPortalService portal) => _portal = portal;

  [HttpGet]
  public IActionResult Get()
  {
    // These figures change from moment to moment, so a cached copy would mislead.
    Response.Headers.CacheControl = "no-store";

    // GCKind.Any gives the most recent collection of any kind, which is the source of the heap and
    // pause figures.
    var gc = GC.GetGCMemoryInfo(GCKind.Any);

    // The most recent blocking full collection and the most recent background one; the later
    // of the two is reported. An index of 0 means none has happened yet.
    var blocking = GC.GetGCMemoryInfo(GCKind.FullBlocking);
    var background = GC.GetGCMemoryInfo(GCKind.Background);
    // GC indexes rise across all kinds of collection, so the higher index is the later one; on a
    // tie, blocking wins.
    var lastFull = blocking.Index >= background.Index ? blocking : background;

    // The host process; its handle is released when the method returns.
    using var process = System.Diagnostics.Process.GetCurrentProcess();

    // Read once so the place count and the session count come from the same snapshot.
    var places = _portal.Portal.GetAllPlaces();
    var agent = _portal.AgentChannel;

    // Uptime is whole seconds; for example, 90.7 s since start is reported as 90.
    return Ok(new
    {
      now = DateTime.UtcNow,
      serverUptimeSec = (long)(DateTime.UtcNow - _portal.Portal.StartTime).TotalSeconds,

      gc = new
      {
        server = GCSettings.IsServerGC,
        heapBytes = gc.HeapSizeBytes,
        fragmentedBytes = gc.FragmentedBytes,  // free space inside the heap
        committedBytes = gc.TotalCommittedBytes,
        // Heap size after the last full collection, or null when none has happened yet.
        lastFullBlockingCollection = lastFull.Index <= 0 ? (long?)null : lastFull.HeapSizeBytes,
        lastFullCollectionIndex = lastFull.Index,
        allocatedBytes = GC.GetTotalAllocatedBytes(precise: false),  // lifetime allocation, all threads
        collectionsPerGen = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) },
        pauseTimePercentage = gc.PauseTimePercentage,
      },

      process = new
      {
        workingSetBytes = process.WorkingSet64,      // Task Manager's "memory"
        privateBytes = process.PrivateMemorySize64,  // what this process commits for itself
        threads = process.Threads.Count,             // OS thread count, not managed
      },

      threadPool = new
      {
        threads = ThreadPool.ThreadCount,
        queued = ThreadPool.PendingWorkItemCount,
        completed = ThreadPool.CompletedWorkItemCount,
      },

      portal = new
      {
        places = places.Length,
        // Live-support sessions among all places.
        sessions = places.Count(p => p is Core.Portal.LiveSupport.SupportSessionChannel),
        connections = _portal.Portal.ConnectionCount,
        queueCustomers = agent.CustomerCount,
        supportAgents = agent.UserCount,
      },
    });
  }
}
