/*
 * Holds the result of a set of health checks as a list of leveled entries; Worst gives the highest
 * level among them, and Need tells whether any failing check carries a given fix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vallalin {
 public static class HealthLevel { public const int OK=0, Warn=1, Error=2; }
 public class HealthCheck { public int Level; public string Title=""; public string Detail=""; public string Fix=""; }
 public class HealthReport {
  public bool UpdateBases;
  public bool Need(string fix){ foreach(HealthCheck c in Checks) if(c.Level>HealthLevel.OK && c.Fix==fix) return true; return false; }
  /// <summary>
  /// An empty list yields OK.
  /// </summary>
  public int Worst { get{ int m=HealthLevel.OK; foreach(HealthCheck c in Checks) m=Math.Max(m,c.Level); return m; } }
  public List<HealthCheck> Checks=new List<HealthCheck>();
  public string OtherAv="";
 }
}
