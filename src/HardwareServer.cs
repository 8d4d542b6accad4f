/*
 * Propagates line changes between devices through patch-bay links, delivers hardware events to
 * callback clients and SignalR groups, keeps capped log lists, expires silent or failing clients,
 * answers pings and shuts the server down. DoPatchBay takes a batch of events, changes the linked
 * target lines and feeds the events those changes produce back into itself until a pass yields
 * none. UpdateClients sends a batch out and queues any client whose send fails in mBadClients.
 * CheckClientsAlive drains that queue, together with clients whose LastCommunicationTime is older
 * than ClientExpiryTimeoutMins; successful sends and Ping refresh that time. StopServer tears
 * everything down in a fixed order and flushes the logger at the end.
 */
using GaldeLio.Common5;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace GaldeLio.HardwareServiceCore5
{
 public sealed partial class HardwareServer : IHardwareServer, IDisposable
 {
  /// <summary>
  /// Applies every patch-bay link to every event in the batch, then calls itself with the events
  /// its own changes produced, so chains of links propagate. For example, with links A1→B2 and
  /// B2→C3, an event on A1 sets B2 in the first pass, and the resulting B2 event sets C3 in the
  /// second. The recursion ends on a pass whose batch is empty, which the guard below turns away.
  /// </summary>
  private void DoPatchBay(List<HardwareEvent> newEvents)
  {
   if ((mPatchBay != null) && (mPatchBay.Links.Count != 0) && (newEvents != null) && (newEvents.Count != 0))
   {
    var HardwareEvents = new List<HardwareEvent>();
    foreach (PatchBayLink link in mPatchBay.Links)
    {
     foreach (HardwareEvent ev in newEvents)
     {
      bool found = false;
      var sourceDevice = default(DeviceBase);
      var targetDevice = default(DeviceBase);
      var sourceLineIndex = -1;
      var sourceLine = default(Line);
      var targetLineIndex = -1;
      var targetLine = default(Line);
      // A two-way link fires from its second side and copies side 2 to side 1. A link of any
      // direction fires from its first side through the next block, so one-way, pulse and toggle
      // links only act from side 1 to side 2.
      if ((link.Direction == PatchBayLink.DirectionEnum.TwoWay) && (link.Device2Reference == ev.ServiceDeviceIndex) && (link.Line2Reference == ev.DeviceLineIndex))
      {
       // Devices are matched by their Index, not by list position. Null slots in mConfig.Devices
       // are skipped, and the first match wins.
       sourceDevice = (from d in mConfig.Devices
                       where (d != null) && (d.Index == link.Device2Reference)
                       select d).FirstOrDefault();
       targetDevice = (from d in mConfig.Devices
                       where (d != null) && (d.Index == link.Device1Reference)
                       select d).FirstOrDefault();
       sourceLineIndex = link.Line2Reference;
       targetLineIndex = link.Line1Reference;
       found = true;
      }
      // Skipped when side 2 has already matched, so a side-1 match cannot overwrite the devices
      // and lines chosen above.
      if (((!found) && (link.Device1Reference == ev.ServiceDeviceIndex)) && (link.Line1Reference == ev.DeviceLineIndex))
      {
       sourceDevice = (from d in mConfig.Devices
                       where (d != null) && (d.Index == link.Device1Reference)
                       select d).FirstOrDefault();
       targetDevice = (from d in mConfig.Devices
                       where (d != null) && (d.Index == link.Device2Reference)
                       select d).FirstOrDefault();
       sourceLineIndex = link.Line1Reference;
       targetLineIndex = link.Line2Reference;
       found = true;
      }
      // A link naming a device or line that is absent from the configuration is ignored for this
      // event rather than raising.
      if ((found && (sourceDevice != null)) && (targetDevice != null))
      {
       sourceLine = (from l in sourceDevice.Lines
                     where l.DeviceLineIndex == sourceLineIndex
                     select l).FirstOrDefault();
       targetLine = (from l in targetDevice.Lines
                     where l.DeviceLineIndex == targetLineIndex
                     select l).FirstOrDefault();
       if ((sourceLine != null) && (targetLine != null))
       {
        // A constrained link acts only while its activation line is in state Set. A missing
        // activation device or line, or any other state, moves on to the next event.
        if (link.ActivationType == PatchBayLink.ActivationTypeEnum.Constrained)
        {
         DeviceBase deviceOnCondition = (from d in mConfig.Devices
                                         where (d != null) && (d.Index == link.ActivationDevice)
                                         select d).FirstOrDefault();
         if (deviceOnCondition == null)
         {
          continue;
         }
         Line lineOnCondition = (from l in deviceOnCondition.Lines
                                 where l.DeviceLineIndex == link.ActivationLine
                                 select l).FirstOrDefault();
         if ((lineOnCondition == null) || (lineOnCondition.State != HardwareLineStateEnum.Set))
         {
          continue;
         }
        }
        // Each ChangeLineState that returns true is logged and becomes a new event for the target
        // line. The recursive call at the end feeds that event back through the links.
        switch (link.Direction)
        {
         case PatchBayLink.DirectionEnum.OneWay:
         case PatchBayLink.DirectionEnum.TwoWay:
          // The target follows the event: on gives Set and off gives Clear.
          if (targetDevice.ChangeLineState(ref targetLine, ev.IsOn, ev.IsOn ? HardwareLineStateEnum.Set : HardwareLineStateEnum.Clear))
          {
           string text = string.Format("Patching \"{0}\" line {1} to \"{2}\" line {3}", sourceDevice.Description, sourceLine.Description, targetDevice.Description, targetLine.Description);
           ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
           HardwareEvents.Add(new HardwareEvent(ref targetDevice, ref targetLine, ref mServerInfo));
          }
          continue;
         // A pulse link triggers only while the source line is Flash, Pulse or Set, and then only
         // if the event reports Flash or the source is on; a Clear source does nothing. The target
         // pulses with PulseEnd one second from now.
         case PatchBayLink.DirectionEnum.OneWayPulse:
          switch (sourceLine.State)
          {
           case HardwareLineStateEnum.Flash:
           case HardwareLineStateEnum.Pulse:
           case HardwareLineStateEnum.Set:
            if (ev.NewState == HardwareLineStateEnum.Flash || sourceLine.IsOn)
            {
             targetLine.PulseEnd = DateAndTime.Now.AddSeconds(1.0);
             if (targetDevice.ChangeLineState(ref targetLine, true, HardwareLineStateEnum.Pulse))
             {
              string text = string.Format("Patching \"{0}\" line {1} to \"{2}\" line {3}", sourceDevice.Description, sourceLine.Description, targetDevice.Description, targetLine.Description);
              ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
              HardwareEvents.Add(new HardwareEvent(ref targetDevice, ref targetLine, ref mServerInfo));
             }
            }
            break;
          }
          continue;
         // A toggle link uses the same trigger as a pulse link, then flips the target. A Clear
         // target becomes Set and on, while a Flash, Pulse or Set target becomes Clear and off.
         case PatchBayLink.DirectionEnum.OneWayToggle:
          switch (sourceLine.State)
          {
           case HardwareLineStateEnum.Flash:
           case HardwareLineStateEnum.Pulse:
           case HardwareLineStateEnum.Set:
            if (ev.NewState == HardwareLineStateEnum.Flash || sourceLine.IsOn)
            {
             // These defaults mean a target state outside the four cases below is also turned off.
             var newState = HardwareLineStateEnum.Clear;
             var isOn = false;
             switch (targetLine.State)
             {
              case HardwareLineStateEnum.Flash:
               newState = HardwareLineStateEnum.Clear;
               isOn = false;
               break;
              case HardwareLineStateEnum.Pulse:
               newState = HardwareLineStateEnum.Clear;
               isOn = false;
               break;
              case HardwareLineStateEnum.Set:
               newState = HardwareLineStateEnum.Clear;
               isOn = false;
               break;
              case HardwareLineStateEnum.Clear:
               newState = HardwareLineStateEnum.Set;
               isOn = true;
               break;
             }
             if (targetDevice.ChangeLineState(ref targetLine, isOn, newState))
             {
              string text = string.Format("Patching \"{0}\" line {1} to \"{2}\" line {3}", sourceDevice.Description, sourceLine.Description, targetDevice.Description, targetLine.Description);
              ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
              HardwareEvents.Add(new HardwareEvent(ref targetDevice, ref targetLine, ref mServerInfo));
             }
            }
            break;
          }
          break;
        }
       }
      }
     }
    }
    // Runs only after every link and event has been processed, so the next pass sees the whole
    // batch of changes from this one.
    DoPatchBay(HardwareEvents);
   }
  }

  /// <summary>
  /// Appends under the server lock, then re-sorts newest first and keeps 200 entries. For example,
  /// with 200 entries held, the new one makes 201 and the oldest is dropped. The entry carries no
  /// client reference.
  /// </summary>
  internal void AddClientLogEntry(ref ClientConnectionInfo client, string text, HardwareServerLogEntry.StatusEnum status)
  {
   lock (this)
   {
    client.LogEvents.Add(new HardwareServerLogEntry(text, status, null));
    client.LogEvents = (
     from c in client.LogEvents
     orderby c.Timestamp descending
     select c).Take(200).ToList();
   }
  }

  /// <summary>
  /// Capped the same way as the client log, but this list is server-wide and each entry records the
  /// client it concerns.
  /// </summary>
  internal void AddServerLogEntry(ref ClientConnectionInfo client, string text, HardwareServerLogEntry.StatusEnum status)
  {
   lock (this)
   {
    this.LogEvents.Add(new HardwareServerLogEntry(text, status, client));
    this.LogEvents = (
     from c in this.LogEvents
     orderby c.Timestamp descending
     select c).Take(200).ToList();
   }
  }

  /// <summary>
  /// Nothing is sent when the list is null, empty or starts with a null entry. Any exception
  /// outside the per-client try is logged and ends the whole delivery, SignalR part included.
  /// </summary>
  private void UpdateClients(ref List<HardwareEvent> events)
  {
   if ((events != null) && (events.FirstOrDefault() != null))
   {
    try
    {
     var source = new List<HardwareEvent>();
     source.AddRange(events);
     int lastIndex = this.mClients.Count - 1;
     for (int index = 0; index <= lastIndex; index++)
     {
      List<HardwareEvent> clientEvents;
      // Monitoring subscribers get the whole batch; all other clients get only events whose
      // BroadcastType is Client.
      if (this.mClients[index].SubscribesToMonitoring)
      {
       clientEvents = source;
      }
      else
      {
       clientEvents = (from ev in source
                       where ev.BroadcastType == HardwareEvent.BroadcastTypeEnum.Client || (ev.BroadcastType == HardwareEvent.BroadcastTypeEnum.Monitoring && this.mClients[index].SubscribesToMonitoring)
                       select ev).ToList();
      }
      if (clientEvents.FirstOrDefault() != null)
      {
       try
       {
        string text = "Sending " + Conversions.ToString(clientEvents.Count) + " events to " + this.mClients[index].IPEndpoint.Address.ToString() + ":" + this.mClients[index].IPEndpoint.Port.ToString() + " ClientKey:" + this.mClients[index].ClientIdKey;
        ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
        this.mClients[index].Callback().HardwareEvents(this.mClients[index].ClientIdKey, clientEvents);
        // A successful send counts as activity, which keeps CheckClientsAlive from expiring the
        // client.
        this.mClients[index].LastCommunicationTime = DateTime.Now;
        text = "Sent events OK";
        ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
       }
       catch (Exception ex)
       {
        string text = "Error sending events to " + this.mClients[index].IPEndpoint.Address.ToString() + " : " + ex.Message;
        ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
        ClientCommunicationErrorEventHandler clientCommunicationErrorEvent = this.ClientCommunicationErrorEvent;
        if (clientCommunicationErrorEvent != null)
        {
         var client = this.mClients[index];
         var sender = this;
         IPEndPoint remoteEndpoint = client.IPEndpoint;
         // The checked conversion throws OverflowException for a handle above int.MaxValue. That
         // exception escapes this catch into the outer one, ending delivery to the remaining
         // clients.
         var deviceClientHandle = checked((int)this.mClients[index].ClientHandle);
         text = ex.Message;
         var e = new HardwareRequestEventArgs(ref remoteEndpoint, ref deviceClientHandle, ref text);
         // The values passed by ref to the event-args constructor are copied back onto the client
         // afterwards, so anything the constructor assigns to them is kept.
         this.mClients[index].ClientHandle = checked((uint)deviceClientHandle);
         client.IPEndpoint = remoteEndpoint;
         clientCommunicationErrorEvent(ref sender, e);
        }
        // A failing client is queued once, compared with Equals, for CheckClientsAlive to close
        // and remove. Until then it stays in mClients and later batches still try it.
        var alreadyBad = false;
        foreach (var badClient in this.mBadClients)
        {
         if (badClient.Equals(this.mClients[index]))
         {
          alreadyBad = true;
          break;
         }
        }
        if (!alreadyBad)
        {
         this.mBadClients.Add(this.mClients[index]);
        }
       }
      }
     }
     // SignalR subscribers are addressed per device. Events are grouped by ServiceDeviceIndex, and
     // each group goes to the hub group named by that index in invariant text, with an empty
     // client key. Every event goes out here whatever its BroadcastType.
     var hub = Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.GetHubContext<HardcoreManager, IHardwareCallback>();
     foreach (var group in (from ev in source
                            group ev by ev.ServiceDeviceIndex into a
                            select new { deviceReference = a.Key, Group = a }).AsParallel())
     {
      hub.Clients.Group(ModGeneral.ToInvariantString(group.deviceReference)).HardwareEvents("", group.Group.ToList());
     }
    }
    catch (Exception except)
    {
     string text = "Error updating clients: " + except.Message + ":" + except.StackTrace;
     ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
    }
   }
  }

  /// <summary>
  /// mDaqEnabled is set only when the DAQ driver reports itself available, so TerminateDAQDevices
  /// runs termination only after initialisation. The devices are handed over as an array built from
  /// the configured list.
  /// </summary>
  private void InitialiseDAQDevices()
  {
   ___BRDebug.EnterMethod();
   string text;
   if (DaqTester.IsDaqAvailable())
   {
    text = "Advantech DAQNavi is available";
    ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
    mDaqEnabled = true;
    DeviceBase[] devices = mConfig.Devices.ToArray();
    DaqNaviDevices.InitialiseDevices(ref devices);
   }
   else
   {
    text = "Advantech DAQNavi is not available";
    ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
   }
   ___BRDebug.ExitMethod();
  }

  private void TerminateDAQDevices()
  {
   ___BRDebug.EnterMethod();
   if (mDaqEnabled)
   {
    DaqNaviDevices.TerminateDevices();
   }
   ___BRDebug.ExitMethod();
  }

  /// <summary>
  /// Shuts down in this order: mark the server inactive, stop the HTTP listener and wait for
  /// mStoppedEvent. Then release DAQ, close the devices, dispose the mutex and notify callback
  /// clients one by one; a failure is logged and the rest are still told. Finally notify all
  /// SignalR clients, clear both client lists and close the service host. Returns false if any step
  /// throws, and the steps after it are skipped.
  /// </summary>
  public bool StopServer()
  {
   bool stopped;
   ___BRDebug.EnterMethod();
   try
   {
    string text;
    try
    {
     mbActive = false;
     ShutdownHttpListener();
     // Blocks with no timeout until mStoppedEvent is signalled; the wait is skipped when the field
     // is null.
     mStoppedEvent?.WaitOne();
     text = "Terminating DAQ Devices";
     ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
     TerminateDAQDevices();
     text = "Closing Devices";
     ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
     foreach (var device in from d in mConfig.Devices
                            where d != null
                            select d)
     {
      device.Close();
      device.Logger?.Information("(Service stopped)");
     }
     mMutex?.Dispose();
     text = "Informing clients of service termination";
     ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
     foreach (var c in mClients)
     {
      try
      {
       c.Callback().ServiceTerminating();
      }
      catch (Exception exception)
      {
       text = "Error informing client of termination: " + exception.Message;
       ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
      }
     }
     mClients?.Clear();
     Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.GetHubContext<HardcoreManager, IHardwareCallback>().Clients.All.ServiceTerminating();
     _srClients.Clear();
     text = "Closing service...";
     ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
     mServiceHost?.Close();
     stopped = true;
    }
    catch (Exception exc)
    {
     text = "Error stopping server: " + exc.Message + ", StackTrace: " + exc.StackTrace;
     ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
     stopped = false;
    }
   }
   finally
   {
    // Flushes and closes the static Serilog logger whether or not shutdown succeeded. Later
    // logging through Log is discarded.
    Log.CloseAndFlush();
   }
   ___BRDebug.ExitMethod();
   return stopped;
  }

  /// <summary>
  /// Expires clients in two ways: those queued by failed sends, and those silent longer than
  /// ClientExpiryTimeoutMins. For example, with a timeout of 5, a client last heard at 10:00
  /// expires once the clock passes 10:05.
  /// </summary>
  private void CheckClientsAlive()
  {
   // Clients timed out here are added to the ones already flagged by a failed send, unless already
   // flagged, so that each is handled once.
   mBadClients.AddRange((from c in mClients
                         where (c != null) && (DateTime.Compare(c.LastCommunicationTime.AddMinutes(ClientExpiryTimeoutMins), DateAndTime.Now) < 0) && !mBadClients.Contains(c)
                         select c));
   // Every queued client has its callback channel closed, falling back to Abort with errors
   // ignored. Its heartbeat line is unset, it is removed from mClients and ClientTimedOut is
   // raised with empty text, whether it timed out or failed a send.
   foreach (var c in mBadClients)
   {
    var text = "Client timeout: " + c.IPEndpoint.Address.ToString();
    ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
    try
    {
     text = "Aborting client callback";
     ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
     // If the callback is not a WCF communication object, the InvalidCastException is logged by
     // the catch below, and the heartbeat, removal and event steps still run.
     var callback = (System.ServiceModel.ICommunicationObject)c.Callback();
     if (callback != null)
     {
      try
      {
       callback.Close();
      }
      catch (Exception)
      {
       try
       {
        callback.Abort();
       }
       catch (Exception)
       {
       }
      }
     }
     text = "Client callback aborted";
     ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
    }
    catch (Exception ex)
    {
     text = "Error aborting client callback: " + ex.Message;
     ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
    }
    if (c.HeartbeatLine != null)
    {
     text = "Unsetting client heartbeat line";
     ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
     UnsetHeartbeatLine(c.ClientHandle, c.HeartbeatLine.ServerDeviceIndex, c.HeartbeatLine.DeviceLineIndex);
    }
    this.mClients.Remove(c);
    ClientTimedOutEventHandler clientTimedOutEvent = this.ClientTimedOutEvent;
    if (clientTimedOutEvent != null)
    {
     var sender = this;
     IPEndPoint remoteEndpoint = c.IPEndpoint;
     var deviceClientHandle = checked((int)c.ClientHandle);
     text = "";
     var e = new HardwareRequestEventArgs(ref remoteEndpoint, ref deviceClientHandle, ref text);
     c.ClientHandle = checked((uint)deviceClientHandle);
     c.IPEndpoint = remoteEndpoint;
     clientTimedOutEvent(ref sender, e);
    }
   }
   // Cleared only after the loop, since removing from mBadClients while enumerating it would
   // throw.
   this.mBadClients.Clear();
   // A silent SignalR client is only dropped from _srClients; it gets no channel close and no
   // timeout event. The list is built first so that removing entries does not disturb the
   // enumeration.
   var silentHttpClients = (from client in _srClients
                            where DateTime.Compare(client.LastCommunicationTime.AddMinutes(ClientExpiryTimeoutMins), DateAndTime.Now) < 0
                            select client).ToList();
   foreach (var httpClient in silentHttpClients)
   {
    _srClients.Remove(httpClient);
   }
  }

  /// <summary>
  /// Refreshes LastCommunicationTime on the first callback client with this handle, or failing that
  /// on the first SignalR client with it. An unknown handle still returns OK; only an exception
  /// gives CommunicationError.
  /// </summary>
  public HardwareReturnCodeEnum Ping(uint ClientHandle)
  {
   HardwareReturnCodeEnum result;
   try
   {
    var registered = false;
    foreach (var client in from x in this.mClients
                           where x.ClientHandle == ClientHandle
                           select x)
    {
     client.LastCommunicationTime = DateAndTime.Now;
     registered = true;
     break;
    }
    if (!registered)
    {
     foreach (var client in from x in this._srClients
                            where x.ClientHandle == ClientHandle
                            select x)
     {
      client.LastCommunicationTime = DateAndTime.Now;
      break;
     }
    }
    result = HardwareReturnCodeEnum.OK;
   }
   catch (Exception ex)
   {
    var text = "Error in incoming Ping request: " + ex.Message;
    ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
    result = HardwareReturnCodeEnum.CommunicationError;
   }
   return result;
  }
 }
}
