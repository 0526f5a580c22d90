/*
 * A Unity component that exposes its most recently awakened instance as a singleton and measures
 * named wall-clock intervals. StartTimer records, or restarts, a start time under a name;
 * StopTimer logs the elapsed seconds through fg_log and drops the name. Stopping a name that was
 * never started does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class PerfTimer : MonoBehaviour
{
    private static PerfTimer _instance;
    public static PerfTimer Instance { get => _instance; }

    void Awake()
    {
        _instance = this;
    }

    Dictionary<string, System.DateTime> timers = new Dictionary<string, System.DateTime>();

    public void StartTimer(string name, bool logStart = false)
    {
        if (timers.ContainsKey(name))
        {
            timers[name] = System.DateTime.Now;
        }
        else
        {
            timers.Add(name, System.DateTime.Now);
        }
    }

    public void StopTimer(string name)
    {
        if (timers.ContainsKey(name))
        {
            double seconds = (System.DateTime.Now - timers[name]).TotalSeconds;
            ElviLor.Unity.Updater.fg_log.AddMessage($"{name}: {seconds}", false);
            timers.Remove(name);
        }
    }
}
