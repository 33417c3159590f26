/*
 * Provides a pending Windows Update count without blocking the caller. Each call returns the
 * cached value at once, and when more than six hours have passed since the last successful search
 * and no search is running, it starts a background Windows Update Agent search. The cached state
 * lives in static fields shared by all callers.
 */
using System.Runtime.Versioning;

namespace GarviTro.Service.Services;

[SupportedOSPlatform("windows")]
public class WindowsUpdateChecker
{
    private static int? _pendingUpdates = null;
    private static bool _isChecking = false;
    private static DateTime _lastCheck = DateTime.MinValue;

    /// <summary>
    /// The first call returns null because _lastCheck starts at MinValue and the search finishes
    /// later. _lastCheck is updated only on success, so a failing search is retried on the next
    /// call.
    /// </summary>
    public static int? GetPendingUpdatesCount()
    {
        // Solo consultamos la API cada 6 horas en un hilo secundario
        if ((DateTime.Now - _lastCheck).TotalHours > 6 && !_isChecking)
        {
            _isChecking = true;
            Task.Run(() => 
            {
                try
                {
                    var type = Type.GetTypeFromProgID("Microsoft.Update.Session");
                    if (type != null)
                    {
                        dynamic? session = Activator.CreateInstance(type);
                        if (session != null)
                        {
                            // Búsqueda sin conexión a internet
                            dynamic searcher = session.CreateUpdateSearcher();
                            searcher.Online = false; 
                            
                            // Solo pendientes pero ignorando los drivers
                            dynamic results = searcher.Search("IsInstalled=0 and Type='Software'");
                            _pendingUpdates = results.Updates.Count;
                            _lastCheck = DateTime.Now;
                        }
                    }
                }
                catch 
                {
                    // Ignorar fallos de COM para no interrumpir el agente
                }
                finally
                {
                    _isChecking = false;
                }
            });
        }
        
        return _pendingUpdates;
    }
}
