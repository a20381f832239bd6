/*
 * Exposes HTTP endpoints that read, change, delete and act on replication monitors, pairs and
 * groups, handing each request to CVWebHandlerVMManagement or to a database context resolved from
 * the injected service provider. Every request message carries the user id and locale that the
 * constructor reads from the web session. The monitor read endpoints turn query parameters into
 * request messages, choose a streaming, live-sync or continuous path by replication type and
 * application id, and reshape the replies, mostly by folding VSA entries into a live-sync list.
 * Several update endpoints take the body as a raw string, convert JSON to XML when the
 * Content-Type header prefers JSON, check for an expected root element name and decode the XML
 * into a typed request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;


using System.Net;


using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Controllers;

using GALLANIX.WebServer.Handlers;
using Microsoft.Extensions.DependencyInjection;
using XmlManagedMsg;
using System.Net.Http;
using System.Web;

namespace GALLANIX.WebServer.Controllers
{
  /// <summary>
  /// Replication endpoints that share a base controller for parameter and header conversion, with
  /// one instance serving one request's user and locale.
  /// </summary>
  public class ReplicationController : CVControllerBase
  {
    /// <summary>
    /// Set once in the constructor from the session; sent as the user id on every outgoing request
    /// message and handler call.
    /// </summary>
    private int LoggedInUserId;
    private int CurrentLocaleId;
    /// <summary>
    /// Kept so each action can resolve its database context when it needs one, rather than at
    /// construction.
    /// </summary>
    private IServiceProvider provider;

    /// <summary>
    /// Captures the session's user id and locale into fields before any action runs, so actions
    /// never read the session themselves; the session id and token that GetLoggedInUserInfo also
    /// returns are dropped.
    /// </summary>
    public ReplicationController(IServiceProvider serviceProvider)
        : base(serviceProvider)
    {
      provider = serviceProvider;
      int userId;
      Guid sessionId;
      string token;
      WebSessionInfo.GetLoggedInUserInfo(out sessionId, out userId, out token);
      LoggedInUserId = userId;
      CurrentLocaleId = WebSessionInfo.LocaleId;
    }

    /// <summary>
    /// Legacy monitor read for a replication type of streaming or continuous, compared
    /// case-insensitively; any other value returns 404 with errorCode -1.
    /// </summary>
    [HttpGet("Replications/Monitors/{replicationType}")]
    public IActionResult GetReplicationMonitors(String replicationType)
    {
      Object result = null;

      // Absent query parameters fall back to 0, so a call with no filters asks for monitors
      // unfiltered by subclient, pair or instance.
      int subclientId = GetConvertParameter<int>("subclientId", 0, "GetReplicationMonitors");
      int replicationPairId = GetConvertParameter<int>("replicationPairId", 0, "GetReplicationMonitors");
      int instanceId = GetConvertParameter<int>("instanceId", 0, "GetReplicationMonitors"); // instanceId need not be mandatory, server itself will process
      var service = provider.GetService<ICVIDAEntityDbContext>();

      // Streaming splits again by application id: 106 goes to the VSA handler and any other value
      // goes to the live-sync database query.
      if (true == replicationType.Equals("streaming", StringComparison.OrdinalIgnoreCase))
      {
        // The default here is 106, so a streaming request with no applicationId and no subclientId
        // takes the VSA path.
        int applicationId = GetConvertParameter<int>("applicationId", 106, "GetReplicationMonitors");

        if (subclientId != 0)
        {
          // A non-zero subclientId overrides any applicationId in the query; the application id is
          // looked up for that subclient, so the query value only matters when subclientId is 0.
          applicationId = service.GetApplicationId(subclientId);
        }

        int taskId = GetConvertParameter<int>("taskId", 0, "GetReplicationMonitors");

        if (applicationId == 106)
        {
          var msg = new AppMsg.GetVSAReplicationReq
          {
            siteInfo = new AppMsg.VSAReplicationInfo
            {
              entity = new CvEntitiesMsg.SubClientEntity { subclientId = subclientId, instanceId = instanceId },
              subTask = new CvEntitiesMsg.SubtaskEntity { taskId = taskId },
              replicationId = replicationPairId
            },
            propertyLevel = AppMsg.ListPropertyLevels.ListPropVapp,
            user = new CvEntitiesMsg.UserEntity { userId = LoggedInUserId }
          };

          // The handler returns a pair; on failure its processing info goes back as the body of a
          // 500, otherwise it becomes the 200 body.
          var (procInfo, isOk) = new CVWebHandlerVMManagement().GetStreamingReplicationMonitors(msg, LoggedInUserId, CurrentLocaleId);

          if (false == isOk)
          {
            return StatusCode((int)HttpStatusCode.InternalServerError, procInfo);
          }

          result = procInfo;
        }
        else
        {
          // The live-sync request filters by task, application and instance only; subclientId and
          // replicationPairId are not placed in it.
          var msg = new AppMsg.LiveSyncReplicationReq
          {
            siteInfo = new AppMsg.LiveSyncReplicationInfo
            {
              subTask = new CvEntitiesMsg.SubtaskEntity { taskId = taskId },
              source = new CvEntitiesMsg.SubClientEntity()
              {
                applicationId = applicationId,
                instanceId = instanceId
              }
            },
            user = new CvEntitiesMsg.UserEntity { userId = LoggedInUserId }
          };
          try
          {
            result = service.GetLiveSyncReplicationMonitors(msg);
          }
          catch (CVDBException ex)
          {
            // A database error that carries error data is sent back as a 500 body; one without
            // data becomes a HandlerException carrying only the status code.
            if (ex.ErrorData != null)
              return StatusCode((int)HttpStatusCode.InternalServerError, ex.ErrorData);

            throw new HandlerException(HttpStatusCode.InternalServerError);
          }
        }
      }
      else if (true == replicationType.Equals("continuous", StringComparison.OrdinalIgnoreCase))
      {
        // Unlike the V2 and unified versions, this continuous request also puts the logged-in user
        // into the processing instructions.
        var msg = new BlockReplicationMsg.GetBlockReplicationInfoReq()
        {
          localeID = (uint)CurrentLocaleId,
          siteInfo = new BlockReplicationMsg.BlockReplicationInfo
          {
            id = replicationPairId,
            entity = new CvEntitiesMsg.SubClientEntity { subclientId = subclientId },
            processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo
            {
              user = new CvEntitiesMsg.UserEntity
              {
                userId = LoggedInUserId
              }
            }
          }
        };
        result = service.GetContinousReplicationMonitors(msg);
      }
      else
      {
        // The type name from the route is echoed in the message, for example "Replication type
        // direct is not supported".
        var message = "Replication type " + replicationType + " is not supported";
        return StatusCode((int)HttpStatusCode.NotFound, new ApiMsg.GenericResp() { errorCode = -1, errorMessage = message });
      }

      return Ok(result);
    }

    /// <summary>
    /// V2 monitor read; for streaming it always returns a live-sync shaped reply, with VSA results
    /// converted and appended to the live-sync list.
    /// </summary>
    [HttpGet("V2/Replications/Monitors/{replicationType}")]
    public IActionResult GetReplicationMonitors_V2(String replicationType)
    {
      Object result = null;

      int subclientId = GetConvertParameter<int>("subclientId", 0, "GetReplicationMonitors_V2");
      int replicationPairId = GetConvertParameter<int>("replicationPairId", 0, "GetReplicationMonitors_V2");
      int instanceId = GetConvertParameter<int>("instanceId", 0, "GetReplicationMonitors_V2"); // instanceId need not be mandatory, server itself will process
      var service = provider.GetService<ICVIDAEntityDbContext>();

      if (true == replicationType.Equals("streaming", StringComparison.OrdinalIgnoreCase))
      {
        // Defaulting to 0 instead of 106 makes a bare streaming request run both the VSA query and
        // the live-sync query.
        int applicationId = GetConvertParameter<int>("applicationId", 0, "GetReplicationMonitors_V2"); // Until legacy support is deprecated, its a free choice

        if (subclientId != 0)
        {
          applicationId = service.GetApplicationId(subclientId);
        }

        int taskId = GetConvertParameter<int>("taskId", 0, "GetReplicationMonitors_V2");

        AppMsg.GetVSAReplicationResp VSAResponse = null;
        AppMsg.LiveSyncReplicationResp LSResponse = null;

        // Application id 0 or 106 fetches VSA monitors; together with the switch below, 0 runs
        // both queries, 106 runs only VSA and any other id runs only live-sync.
        if (applicationId == 0 || applicationId == 106)
        {
          var msg = new AppMsg.GetVSAReplicationReq
          {
            siteInfo = new AppMsg.VSAReplicationInfo
            {
              entity = new CvEntitiesMsg.SubClientEntity { subclientId = subclientId, instanceId = instanceId },
              subTask = new CvEntitiesMsg.SubtaskEntity { taskId = taskId },
              replicationId = replicationPairId
            },
            propertyLevel = AppMsg.ListPropertyLevels.ListPropVapp,
            user = new CvEntitiesMsg.UserEntity { userId = LoggedInUserId }
          };

          var (procInfo, isOk) = new CVWebHandlerVMManagement().GetStreamingReplicationMonitors(msg, LoggedInUserId, CurrentLocaleId);

          if (false == isOk)
          {
            return StatusCode((int)HttpStatusCode.InternalServerError, procInfo);
          }
          VSAResponse = procInfo;
          result = procInfo;
        }
        //Live sync is using subclient id for replication pair Id and subclient Id both.
        //Hence, both the details cannot be differentiated, unless taskId. But in some cases the
        //taskId is unknown.
        //PM suggests that we should not export Livesync as a  resource of streaming and continuous.
        //But, the GUI is using one call to get all replication monitor details, hence we have
        //to iterate twice, further, mutable entities will make it impossible to see different replication
        //pairs for the same subclient id. In current flow it is also impossible, since the replication pair id
        //is the subclientId in livesync.

        switch (applicationId)
        {
          // 106 was fully handled by the VSA block, so the live-sync query is skipped.
          case 106:
            break;
          // 0 shares the default branch, so it reaches the live-sync query after also having run
          // the VSA query.
          case 0:
          default:
            {
              var msg = new AppMsg.LiveSyncReplicationReq
              {
                siteInfo = new AppMsg.LiveSyncReplicationInfo
                {
                  subTask = new CvEntitiesMsg.SubtaskEntity { taskId = taskId },
                  source = new CvEntitiesMsg.SubClientEntity()
                  {
                    applicationId = applicationId,
                    instanceId = instanceId
                  }
                },
                user = new CvEntitiesMsg.UserEntity { userId = LoggedInUserId }
              };
              try
              {
                LSResponse = service.GetLiveSyncReplicationMonitors(msg);
                result = LSResponse;
              }
              catch (CVDBException ex)
              {
                if (ex.ErrorData != null)
                  return StatusCode((int)HttpStatusCode.InternalServerError, ex.ErrorData);

                throw new HandlerException(HttpStatusCode.InternalServerError);
              }
              break;
            }
        }

        // legacy support, just in case the web service by passes api web service
        if (LSResponse == null)
          LSResponse = new AppMsg.LiveSyncReplicationResp();

        // append the result and send
        if (VSAResponse?.siteInfo != null && VSAResponse?.siteInfo?.Count > 0)
        {
          // Live-sync may have returned no list, or not run at all, so the list is created before
          // VSA entries are appended.
          if (LSResponse.siteInfo == null)
            LSResponse.siteInfo = new List<AppMsg.LiveSyncReplicationInfo>();

          // Each VSA entry becomes one live-sync entry: destinationInstance is reshaped into the
          // destination subclient, entity becomes source, and the remaining status, time, RPO and
          // identity fields are copied across, some renamed, such as FailoverStatus to
          // failoverStatus and sourceName to restoreSource.
          foreach (var vsaInfo in VSAResponse.siteInfo)
          {
            var liveSyncInfo = new AppMsg.LiveSyncReplicationInfo
            {
              subTask = vsaInfo.subTask,
              destination = new CvEntitiesMsg.SubClientEntity
              {
                clientId = vsaInfo.destinationInstance.clientId,
                clientName = vsaInfo?.destinationInstance.clientName,
                applicationId = vsaInfo.destinationInstance.applicationId,
                appName = vsaInfo?.destinationInstance.appName,
                instanceId = vsaInfo.destinationInstance.instanceId,
                instanceName = vsaInfo?.destinationInstance?.instanceName
              },
              source = vsaInfo.entity,
              lastBackupTime = vsaInfo.lastBackupTime,
              lastSyncedBkpJob = vsaInfo.lastSyncedBkpJob,
              lastRestoreTime = vsaInfo.lastRestoreTime,
              status = vsaInfo.status,
              SLAStatus = vsaInfo.SLAStatus,
              replicationId = vsaInfo.replicationId,
              failoverStatus = vsaInfo.FailoverStatus,
              restoreSource = vsaInfo.sourceName,
              BkpJobsToSync = vsaInfo.BkpJobsToSync,
              VMReplInfoProperties = vsaInfo.VMReplInfoProperties, //keeping here to populate failback availability info in replication monitor
              VMSyncedTillTime = vsaInfo.VMSyncedTillTime,
              destinationGuid = vsaInfo.destinationGuid,
              sourceGuid = vsaInfo.sourceGuid,
              replicationGuid = vsaInfo.replicationGuid,
              replicationTarget = vsaInfo.replicationTarget,
              destinationName = vsaInfo.destinationName,
              DRVendorType = vsaInfo.DRVendorType,
              SourceVendorType = vsaInfo.SourceVendorType,
              lastReplicationJobStatus = vsaInfo.vmLastReplicationJobStatus,
              lastReplicationJobFailureReason = vsaInfo.vmLastReplicationJobFailureReason,
              vmToolsinstalled = vsaInfo.vmToolsinstalled,
              destProxy = vsaInfo.destProxy,
              isFailbackAllowed = vsaInfo.isFailbackAllowed,
              replicationGroup = vsaInfo.replicationGroup,
              RPOSecs = vsaInfo.RPOSecs,
              RPOBehindSecs = vsaInfo.RPOBehindSecs,
            };
            // Associated jobs are copied only when the VSA entry has a non-empty list, so entries
            // without jobs keep associatedJobs unset.
            if (vsaInfo?.associatedJobs != null && vsaInfo?.associatedJobs?.Count > 0)
            {
              if (liveSyncInfo.associatedJobs == null)
                liveSyncInfo.associatedJobs = new List<AppMsg.LivesyncAssociatedJob>();
              liveSyncInfo.associatedJobs.AddRange(vsaInfo.associatedJobs);
            }
            // VSA entries land after any live-sync entries, so for applicationId 0 the reply lists
            // live-sync pairs first.
            LSResponse.siteInfo.Add(liveSyncInfo);
          }
        }
        // The returned body is always the merged live-sync reply, even when only the VSA query
        // ran; it may hold an empty list or none.
        result = LSResponse;
      }
      else if (true == replicationType.Equals("continuous", StringComparison.OrdinalIgnoreCase))
      {
        // The continuous request is the same as the legacy one except that no user is placed in
        // the processing instructions.
        var msg = new BlockReplicationMsg.GetBlockReplicationInfoReq()
        {
          localeID = (uint)CurrentLocaleId,
          siteInfo = new BlockReplicationMsg.BlockReplicationInfo
          {
            id = replicationPairId,
            entity = new CvEntitiesMsg.SubClientEntity { subclientId = subclientId },
          }
        };
        result = service.GetContinousReplicationMonitors(msg);
      }
      else
      {
        var message = "Replication type " + replicationType + " is not supported";
        return StatusCode((int)HttpStatusCode.NotFound, new ApiMsg.GenericResp() { errorCode = -1, errorMessage = message });
      }

      return Ok(result);
    }

    /// <summary>
    /// Unified monitor read that merges streaming, live-sync and continuous pairs into one list of
    /// ReplicationMonitorDetails, optionally narrowed to the kind of a single replication group.
    /// </summary>
    [HttpGet("Replications/Monitor")]
    public IActionResult GetUnifiedReplicationMonitor()
    {

      int replicationGroupId = GetConvertParameter<int>("replicationGroupId", 0, "GetUnifiedReplicationMonitor");
      int subclientId = GetConvertParameter<int>("subclientId", 0, "GetUnifiedReplicationMonitor");
      int replicationPairId = GetConvertParameter<int>("replicationPairId", 0, "GetUnifiedReplicationMonitor");
      int instanceId = GetConvertParameter<int>("instanceId", 0, "GetUnifiedReplicationMonitor"); // instanceId need not be mandatory, server itself will process
      var service = provider.GetService<ICVIDAEntityDbContext>();
      // A second context is resolved for replication group lookups; the entity context still
      // serves application ids and monitor queries.
      var replicationService = provider.GetService<ICVReplicationDbContext>();

      TMMsgMsg.ReplicationType replicationGroupType = 0;
      string taskId = "";

      TMMsgMsg.ReplicationMonitorResp replResponse = new TMMsgMsg.ReplicationMonitorResp();
      List<TMMsgMsg.ReplicationMonitorDetails> listRepMonitorDetails = new List<TMMsgMsg.ReplicationMonitorDetails>();

      // The group lookup runs even when replicationGroupId is 0; it fills the group type and a
      // task id string, and returns the array whose first element later becomes the task id.
      var tasksAndReplicationGroupArray = replicationService.getReplicationGroupAssocId(replicationGroupId, out replicationGroupType, out taskId);

      // With no group id both the VM section and the continuous section run; with a group id only
      // the section that matches the group's type runs.
      if (replicationGroupId == 0 || replicationGroupType == TMMsgMsg.ReplicationType.VmReplication)
      {
        // applicationId is only read inside this section, so it has no effect when the group type
        // limits the reply to continuous pairs.
        int applicationId = GetConvertParameter<int>("applicationId", 0, "GetUnifiedReplicationMonitor"); // Until legacy support is deprecated, its a free choice

        if (subclientId != 0)
        {
          applicationId = service.GetApplicationId(subclientId);
        }

        // An empty task id string from the lookup maps to task 0, meaning no task filter;
        // otherwise the first element of the returned array is used, so a non-empty string with an
        // empty array would throw here.
        int taskIdInteger = taskId == "" ? 0 : tasksAndReplicationGroupArray[0];

        AppMsg.GetVSAReplicationResp VSAResponse = null;
        AppMsg.LiveSyncReplicationResp LSResponse = null;

        // The same 0/106 split as the V2 streaming read: 0 runs both queries, 106 only VSA and
        // other ids only live-sync, with the task id taken from the group rather than the query.
        if (applicationId == 0 || applicationId == 106)
        {
          var msg = new AppMsg.GetVSAReplicationReq
          {
            siteInfo = new AppMsg.VSAReplicationInfo
            {
              entity = new CvEntitiesMsg.SubClientEntity { subclientId = subclientId, instanceId = instanceId },
              subTask = new CvEntitiesMsg.SubtaskEntity { taskId = taskIdInteger },
              replicationId = replicationPairId
            },
            propertyLevel = AppMsg.ListPropertyLevels.ListPropVapp,
            user = new CvEntitiesMsg.UserEntity { userId = LoggedInUserId }
          };

          var (procInfo, isOk) = new CVWebHandlerVMManagement().GetStreamingReplicationMonitors(msg, LoggedInUserId, CurrentLocaleId);

          if (false == isOk)
          {
            return StatusCode((int)HttpStatusCode.InternalServerError, procInfo);
          }
          VSAResponse = procInfo;
        }

        switch (applicationId)
        {
          case 106:
            break;
          case 0:
          default:
            {
              var msg = new AppMsg.LiveSyncReplicationReq
              {
                siteInfo = new AppMsg.LiveSyncReplicationInfo
                {
                  subTask = new CvEntitiesMsg.SubtaskEntity { taskId = taskIdInteger },
                  source = new CvEntitiesMsg.SubClientEntity()
                  {
                    applicationId = applicationId,
                    instanceId = instanceId
                  }
                },
                user = new CvEntitiesMsg.UserEntity { userId = LoggedInUserId }
              };
              try
              {
                // Unlike the V2 read, the live-sync reply is not assigned to a result; it is only
                // merged and then translated below.
                LSResponse = service.GetLiveSyncReplicationMonitors(msg);
              }
              catch (CVDBException ex)
              {
                if (ex.ErrorData != null)
                  return StatusCode((int)HttpStatusCode.InternalServerError, ex.ErrorData);

                throw new HandlerException(HttpStatusCode.InternalServerError);
              }
              break;
            }
        }

        // legacy support, just in case the web service by passes api web service
        if (LSResponse == null)
          LSResponse = new AppMsg.LiveSyncReplicationResp();

        // append the result and send
        if (VSAResponse?.siteInfo != null && VSAResponse?.siteInfo?.Count > 0)
        {
          if (LSResponse.siteInfo == null)
            LSResponse.siteInfo = new List<AppMsg.LiveSyncReplicationInfo>();

          foreach (var vsaInfo in VSAResponse.siteInfo)
          {
            var liveSyncInfo = new AppMsg.LiveSyncReplicationInfo
            {
              subTask = vsaInfo.subTask,
              destination = new CvEntitiesMsg.SubClientEntity
              {
                clientId = vsaInfo.destinationInstance.clientId,
                clientName = vsaInfo?.destinationInstance.clientName,
                applicationId = vsaInfo.destinationInstance.applicationId,
                appName = vsaInfo?.destinationInstance.appName,
                instanceId = vsaInfo.destinationInstance.instanceId,
                instanceName = vsaInfo?.destinationInstance?.instanceName
              },
              source = vsaInfo.entity,
              lastBackupTime = vsaInfo.lastBackupTime,
              lastSyncedBkpJob = vsaInfo.lastSyncedBkpJob,
              lastRestoreTime = vsaInfo.lastRestoreTime,
              status = vsaInfo.status,
              SLAStatus = vsaInfo.SLAStatus,
              replicationId = vsaInfo.replicationId,
              failoverStatus = vsaInfo.FailoverStatus,
              restoreSource = vsaInfo.sourceName,
              BkpJobsToSync = vsaInfo.BkpJobsToSync,
              VMReplInfoProperties = vsaInfo.VMReplInfoProperties, //keeping here to populate failback availability info in replication monitor
              VMSyncedTillTime = vsaInfo.VMSyncedTillTime,
              destinationGuid = vsaInfo.destinationGuid,
              sourceGuid = vsaInfo.sourceGuid,
              replicationGuid = vsaInfo.replicationGuid,
              replicationTarget = vsaInfo.replicationTarget,
              destinationName = vsaInfo.destinationName,
              DRVendorType = vsaInfo.DRVendorType,
              SourceVendorType = vsaInfo.SourceVendorType,
              lastReplicationJobStatus = vsaInfo.vmLastReplicationJobStatus,
              lastReplicationJobFailureReason = vsaInfo.vmLastReplicationJobFailureReason,
              vmToolsinstalled = vsaInfo.vmToolsinstalled,
              destProxy = vsaInfo.destProxy,
              isFailbackAllowed = vsaInfo.isFailbackAllowed,
              replicationGroup = vsaInfo.replicationGroup,
              RPOSecs = vsaInfo.RPOSecs,
              RPOBehindSecs = vsaInfo.RPOBehindSecs
            };
            if (vsaInfo?.associatedJobs != null && vsaInfo?.associatedJobs?.Count > 0)
            {
              if (liveSyncInfo.associatedJobs == null)
                liveSyncInfo.associatedJobs = new List<AppMsg.LivesyncAssociatedJob>();
              liveSyncInfo.associatedJobs.AddRange(vsaInfo.associatedJobs);
            }
            LSResponse.siteInfo.Add(liveSyncInfo);
          }
        }
        // Each merged live-sync entry becomes one monitor detail; a null list yields no details
        // from this section, not an error.
        foreach (var lsInfo in LSResponse.siteInfo ?? new List<AppMsg.LiveSyncReplicationInfo>())
        {
          TMMsgMsg.ReplicationMonitorDetails repDetail = new TMMsgMsg.ReplicationMonitorDetails();
          TMMsgMsg.ReplicationPairStatus repPairStatus = new TMMsgMsg.ReplicationPairStatus();
          // The source subclient goes through as is and has its clientGUID set from sourceGuid, so
          // lsInfo.source must be present or the next line throws.
          repDetail.srcClient = lsInfo.source;
          repDetail.srcClient.clientGUID = lsInfo.sourceGuid;
          // The destination is built only from name and GUID; other destination fields of the
          // live-sync entry are not carried into the detail.
          CvEntitiesMsg.SubClientEntity destClient = new CvEntitiesMsg.SubClientEntity();
          destClient.clientName = lsInfo.destinationName;
          destClient.clientGUID = lsInfo.destinationGuid;
          repDetail.destClient = destClient;
          // Only five application ids are mapped to a pair type; any other id leaves
          // repDetail.type at its default value.
          switch (lsInfo.source.applicationId)
          {
            case 106:
              repDetail.type = TMMsgMsg.ReplicationPairType.StreamingReplication;
              break;
            case 33:
              repDetail.type = TMMsgMsg.ReplicationPairType.SQLReplication;
              break;
            case 135:
              repDetail.type = TMMsgMsg.ReplicationPairType.FSReplication;
              break;
            case 22:
              repDetail.type = TMMsgMsg.ReplicationPairType.Exchange_DBReplication;
              break;
            case 81:
              repDetail.type = TMMsgMsg.ReplicationPairType.OracleReplication;
              break;
          }
          repDetail.replicationGroup = lsInfo.replicationGroup;
          repPairStatus.periodicStatus = lsInfo.status;
          repDetail.status = repPairStatus;
          // Failure reasons are numbered and joined by newlines; for example jobs with reasons
          // "disk full" and "timeout" give "1. disk full\n2. timeout", and with no such jobs the
          // description stays empty.
          string failureReasons = "";
          int count = 1;
          foreach (var value in lsInfo.associatedJobs ?? new List<AppMsg.LivesyncAssociatedJob>())
          {
            // A job counts only when its failure reason is flagged as set and is not an empty
            // string; count advances only for counted jobs, so numbering stays contiguous.
            if (value.isfailureReasonSet && value.failureReason != "")
            {
              if (count == 1)
              {
                failureReasons = failureReasons + count.ToString() + ". " + value.failureReason;
              }
              else
              {
                failureReasons = failureReasons + "\n" + count.ToString() + ". " + value.failureReason;
              }
              count++;
            }
          }

          // lastSyncTime takes the live-sync lastRestoreTime, not lastBackupTime, which is copied
          // separately into lastBackupTime below.
          repDetail.statusDescription = failureReasons;
          repDetail.SLAStatus = lsInfo.SLAStatus;
          repDetail.lastSyncTime = lsInfo.lastRestoreTime;
          repDetail.replicationPairId = lsInfo.replicationId;
          repDetail.RPOSecs = lsInfo.RPOSecs;
          repDetail.failoverStatus = lsInfo.failoverStatus;
          repDetail.vmReplInfoProperties = lsInfo.VMReplInfoProperties;
          repDetail.lastBackupTime = lsInfo.lastBackupTime;
          repDetail.bkpJobsToSync = lsInfo.BkpJobsToSync;

          listRepMonitorDetails.Add(repDetail);
        }
      }

      // For group id 0 this section runs after the VM section, so continuous pairs follow
      // streaming and live-sync pairs in the list.
      if (replicationGroupId == 0 || replicationGroupType == TMMsgMsg.ReplicationType.OtherReplication)
      {

        var msg = new BlockReplicationMsg.GetBlockReplicationInfoReq()
        {
          localeID = (uint)CurrentLocaleId,
          siteInfo = new BlockReplicationMsg.BlockReplicationInfo
          {
            id = replicationPairId,
            entity = new CvEntitiesMsg.SubClientEntity { subclientId = subclientId },
          }
        };
        // No CVDBException handler is present here, unlike the live-sync queries, and
        // result.siteInfo is iterated directly, so a reply with no list throws.
        var result = service.GetContinousReplicationMonitors(msg);
        // Continuous pairs are all typed BlockReplication, with source and destination subclients
        // built from client ids and names.
        foreach (var BLRInfo in result.siteInfo)
        {
          TMMsgMsg.ReplicationMonitorDetails repDetail = new TMMsgMsg.ReplicationMonitorDetails();
          TMMsgMsg.ReplicationPairStatus repPairStatus = new TMMsgMsg.ReplicationPairStatus();
          CvEntitiesMsg.SubClientEntity srcClient = new CvEntitiesMsg.SubClientEntity();
          CvEntitiesMsg.SubClientEntity destClient = new CvEntitiesMsg.SubClientEntity();
          srcClient.clientId = BLRInfo.srcClientId;
          srcClient.clientName = BLRInfo.sourceName;
          destClient.clientId = BLRInfo.destClientId;
          destClient.clientName = BLRInfo.destinationName;
          repDetail.srcClient = srcClient;
          repDetail.destClient = destClient;
          repDetail.type = TMMsgMsg.ReplicationPairType.BlockReplication;
          repDetail.replicationGroup = BLRInfo.replicationGroup;
          repPairStatus.continuousStatus = BLRInfo.status;
          repDetail.status = repPairStatus;
          // At most one event message exists per pair, so the description is either empty or "1. "
          // followed by that message; the count step matches the numbering used for live-sync
          // failure reasons.
          string eventMessage = "";
          int count = 1;
          // The message is used only when flagged as set and not empty.
          if (BLRInfo.iseventMessageSet && BLRInfo.eventMessage != "")
          {
            eventMessage = eventMessage + count.ToString() + ". " + BLRInfo.eventMessage;
            count++;
          }

          repDetail.statusDescription = eventMessage;
          // replicationPairId takes BLRInfo.id, and the pair's subclient entity is exposed as
          // vmGroup.
          repDetail.replicationPairId = BLRInfo.id;
          repDetail.vmGroup = BLRInfo.entity;
          repDetail.blrRecoveryOpts = BLRInfo.blrRecoveryOpts;
          repDetail.lagTime = BLRInfo.lagTime;
          repDetail.permanentBootStatus = BLRInfo.permanentBootStatus;
          repDetail.permanentBootStatusMessage = BLRInfo.permanentBootStatusMessage;
          
          listRepMonitorDetails.Add(repDetail);
        }
      }
      else if (replicationGroupType != TMMsgMsg.ReplicationType.VmReplication)
      {
        // Reached only with a non-zero group id whose type is neither VmReplication nor
        // OtherReplication; a VmReplication group skips both this branch and the continuous
        // section, leaving only the VM details.
        var message = "Invalid applicationId or replicationtype";
        return StatusCode((int)HttpStatusCode.NotFound, new ApiMsg.GenericResp() { errorCode = -1, errorMessage = message });
      }

      // The list may be empty, for example when a group id is given but no pairs match, and that
      // still returns 200.
      replResponse.repMonitorDetails = listRepMonitorDetails;

      return Ok(replResponse);
    }

    /// <summary>
    /// Group details for the route id, read through the handler with the session's user and locale.
    /// </summary>
    [HttpGet("Vsa/ReplicationGroup/{replicationGroupId}")]
    public IActionResult GetReplicationGroup(int replicationGroupId)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.GetReplicationGroupDetails(replicationGroupId, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    /// <summary>
    /// Creates a replication group from the JSON body; the handler's result is returned as 200
    /// whatever it contains.
    /// </summary>
    [HttpPost("Vsa/ReplicationGroup")]
    public IActionResult CreateReplicationGroup([FromBody] ApiMsg.CreateReplicationGroupReq createReplicationGroupReq)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.CreateReplicationGroup(createReplicationGroupReq, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    [HttpPost("Vsa/ReplicationGroup/{replicationGroupId}")]
    public IActionResult ModifyReplicationGroup(int replicationGroupId, [FromBody] ApiMsg.ModifyReplicationGroupReq modifyReplicationGroupReq)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.ModifyReplicationGroup(replicationGroupId, modifyReplicationGroupReq, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    /// <summary>
    /// Planned failover, unplanned failover, test boot, undo failover and failback all go through
    /// FailoverFailbackReplicationGroup and differ only in the operation type and recovery point
    /// passed.
    /// </summary>
    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/PlannedFailover")]
    public IActionResult PlannedFailoverReplicationGroup(string replicationGroupId)
    {
      // Only the two failover actions read recoveryPointTime, defaulting to 0; test boot, undo and
      // failback always pass 0.
      var recoveryPointTime = GetConvertParameter<int>("recoveryPointTime", 0, "PlannedFailoverReplicationGroup");

      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.FailoverFailbackReplicationGroup(replicationGroupId, ApiMsg.ReplicationGroupOpType.PlannedFailover, recoveryPointTime, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/UnplannedFailover")]
    public IActionResult UnplannedFailoverReplicationGroup(string replicationGroupId)
    {
      var recoveryPointTime = GetConvertParameter<int>("recoveryPointTime", 0, "UnplannedFailoverReplicationGroup");

      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.FailoverFailbackReplicationGroup(replicationGroupId, ApiMsg.ReplicationGroupOpType.UnplannedFailover, recoveryPointTime, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    /// <summary>
    /// The group id stays a string from the route; the int-typed POST routes near the end of this
    /// controller convert to string and call these methods.
    /// </summary>
    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/TestBootVM")]
    public IActionResult TestBootReplicationGroup(string replicationGroupId)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.FailoverFailbackReplicationGroup(replicationGroupId, ApiMsg.ReplicationGroupOpType.TestBootVM, 0, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/UndoFailover")]
    public IActionResult UndoFailoverReplicationGroup(string replicationGroupId)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.FailoverFailbackReplicationGroup(replicationGroupId, ApiMsg.ReplicationGroupOpType.UndoFailover, 0, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/Failback")]
    public IActionResult FailbackReplicationGroup(string replicationGroupId)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.FailoverFailbackReplicationGroup(replicationGroupId, ApiMsg.ReplicationGroupOpType.Failback, 0, LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    [HttpGet("ReplicationGroups")]
    public IActionResult GetReplicationGroupList()
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.GetReplicationGroupList(LoggedInUserId, CurrentLocaleId);

      return Ok(result);
    }

    /// <summary>
    /// Enable and Disable share EnableDisableReplicationGroup and differ only in the final boolean:
    /// true enables, false disables.
    /// </summary>
    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/Enable")]
    public IActionResult EnableReplicationGroup(string replicationGroupId)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.EnableDisableReplicationGroup(replicationGroupId, LoggedInUserId, CurrentLocaleId, true);

      return Ok(result);
    }
    [HttpPut("Vsa/ReplicationGroup/{replicationGroupId}/Action/Disable")]
    public IActionResult DisableReplicationGroup(string replicationGroupId)
    {
      var dataOp = new CVWebHandlerVMManagement();
      var result = dataOp.EnableDisableReplicationGroup(replicationGroupId, LoggedInUserId, CurrentLocaleId, false);

      return Ok(result);
    }

    /// <summary>
    /// Fixed path for the streaming update; this attribute-routed literal segment is preferred over
    /// the {replicationtype} route with the same verb, which reaches its handler for other type
    /// values.
    /// </summary>
    [HttpPut("Replications/Monitors/streaming")]
    public IActionResult UpdateReplicationMonitors_Streaming([FromBody] AppMsg.SetVSAReplicationReq request)
    {
      Object result = null;
      var service = provider.GetService<ICVIDAEntityDbContext>();
      try
      {
        result = service.UpdateStreamingReplicationMonitors(request, LoggedInUserId, CurrentLocaleId);
      }
      catch (CVDBException ex)
      {
        // Unlike the read endpoints, ErrorData is returned as the 500 body even when it is null.
        return StatusCode((int)HttpStatusCode.InternalServerError, ex.ErrorData);
      }

      return Ok(result);
    }

    /// <summary>
    /// Continuous updates go through the handler instead of the database context and rely on its
    /// success flag.
    /// </summary>
    [HttpPut("Replications/Monitors/continuous")]
    public IActionResult UpdateReplicationMonitors_Continuous([FromBody] BlockReplicationMsg.SetBlockReplicationInfoReq request)
    {
      var op = new CVWebHandlerVMManagement();
      var (procInfo, isOk) = op.UpdateContinuousReplicationMonitors(request, LoggedInUserId, CurrentLocaleId);

      // The handler's processing info is the body for both outcomes; only the status code changes,
      // 200 or 500.
      if (true == isOk)
      {
        return Ok(procInfo);
      }

      return StatusCode((int)HttpStatusCode.InternalServerError, procInfo);
    }

    /// <summary>
    /// Deletes one pair by id; continuous pairs go to the handler, while streaming and direct pairs
    /// go to the database context.
    /// </summary>
    [HttpDelete("Replications/Monitors/{replicationType}/{replicationPairId}")]
    public IActionResult DeleteReplicationMonitors(String replicationType, int replicationPairId)
    {
      ProcessingInfoBase result = null;

      // The continuous delete message carries only the pair id; the user and locale go to the
      // handler as separate arguments.
      if (true == replicationType.Equals("continuous", StringComparison.OrdinalIgnoreCase))
      {
        var msg = new BlockReplicationMsg.BLRDeletePairReq()
        {
          pairId = replicationPairId
        };

        var op = new CVWebHandlerVMManagement();
        var (procInfo, isOk) = op.DeleteContinuousReplicationMonitors(msg, LoggedInUserId, CurrentLocaleId);

        if (false == isOk)
        {
          return StatusCode((int)HttpStatusCode.InternalServerError, procInfo);
        }

        result = procInfo;
      }
      else if (true == replicationType.Equals("streaming", StringComparison.OrdinalIgnoreCase) ||
               true == replicationType.Equals("direct", StringComparison.OrdinalIgnoreCase))
      {
        // "streaming" and "direct" both reach this branch and build the same VSA delete request
        // holding only the replication id.
        var service = provider.GetService<ICVIDAEntityDbContext>();

        var msg = new AppMsg.DeleteVSAReplicationReq()
        {
          siteInfo = new AppMsg.VSAReplicationInfo()
          {
            replicationId = replicationPairId
          }
        };
        try
        {
          result = service.DeleteStreamingReplicationMonitors(msg, LoggedInUserId, CurrentLocaleId);
        }
        catch (CVDBException ex)
        {
          return StatusCode((int)HttpStatusCode.InternalServerError, ex.ErrorData);
        }
      }
      else
      {
        // The route type is bracketed in the message, logged at Notice and returned as a 404 body
        // with errorCode -1.
        string reason = "Replication type [" + replicationType + "] is not supported";

        Logger.Write(Severity.Notice, reason);

        return NotFound(new ApiMsg.GenericResp() { errorCode = -1, errorMessage = reason });
      }

      return Ok(result);
    }

    /// <summary>
    /// Runs a VM operation described in the request body on continuous pairs; a failed flag turns
    /// the processing info into a 500 body.
    /// </summary>
    [HttpPut("Replications/Monitors/continuous/Operation")]
    public IActionResult PerformReplicationMonitorOperation_Continous([FromBody] BlockReplicationMsg.BLRVMOpReq request)
    {
      var op = new CVWebHandlerVMManagement();
      var (procInfo, isOk) = op.PerformReplicationMonitorOperation(request, LoggedInUserId, CurrentLocaleId);

      if (false == isOk)
      {
        return StatusCode((int)HttpStatusCode.InternalServerError, procInfo);
      }

      return Ok(procInfo);
    }

    /// <summary>
    /// Only reverse replication is handled; any other orchestration type gets 404 with errorCode 2
    /// and the type named in the message.
    /// </summary>
    [HttpPut("Replications/Monitors/streaming/Operation")]
    public IActionResult PerformReplicationMonitorOperation_Streaming([FromBody] TMMsgMsg.DROrchestrationOption request)
    {
      ProcessingInfoBase procInfo = null;
      if (request.operationType == TMMsgMsg.DROrchestrationType.DrReverseOperationReplication)
      {
        procInfo = new CVWebHandlerVMManagement().PerformReverseReplication(request, LoggedInUserId, CurrentLocaleId);
      }
      else
      {
        return NotFound(new ApiMsg.GenericResp()
        {
          errorCode = 2,
          errorMessage = $"DROrchestrationType {request.operationType} is not supported"
        });
      }

      return Ok(procInfo);

    }

    /// <summary>
    /// Runs a database action on the live-sync pair identified by repId: it looks the pair up
    /// first, checks it has a task, then dispatches on the action name.
    /// </summary>
    [HttpPost("Replications/Monitors/{repId}/sql")]
    public IActionResult PerformReplicationMonitorOperation_Sql(int repId)
    {
      Object result = null;
      var message = string.Empty;

      // action uses the overload without a default value, unlike most parameters in this
      // controller, which supply one.
      var action = GetConvertParameter<string>("action", "PerformReplicationMonitorOperation_Sql");

      Logger.Write(Severity.Info, $"Provided replication id: {repId}");
      Logger.Write(Severity.Info, $"Action {action} will be performed.");

      var service = provider.GetService<ICVIDAEntityDbContext>();
      AppMsg.LiveSyncReplicationResp LSResponse = null;

      var lsReplReq = new AppMsg.LiveSyncReplicationReq()
      {
        siteInfo = new AppMsg.LiveSyncReplicationInfo()
        {
          replicationId = repId
        }
      };

      // Fetch the replication details if it exists
      try
      {
        // The lookup filters only by replicationId; no user, task or application is set in the
        // request.
        LSResponse = service.GetLiveSyncReplicationMonitors(lsReplReq);
      }
      catch (CVDBException ex)
      {
        // With error data the exception is rethrown as a HandlerException carrying that data and a
        // fixed message; without it only the status code is kept.
        if (ex.ErrorData != null)
        {
          message = $"Error fetching replication database details.";
          Logger.Write(Severity.Notice, message);

          throw new HandlerException(HttpStatusCode.InternalServerError, ex.ErrorData, message);
        }
        else
        {
          throw new HandlerException(HttpStatusCode.InternalServerError);
        }
      }

      // A null reply, a null list or an empty list are all reported as an invalid replication id
      // through ParameterException; if several entries come back only the first is used.
      if (LSResponse == null || LSResponse.siteInfo == null || LSResponse.siteInfo.Count <= 0)
      {
        message = $"Invalid replication id provided.";
        Logger.Write(Severity.Notice, message);

        throw new ParameterException(message);
      }

      // Fetch replication details out of the response
      AppMsg.LiveSyncReplicationInfo replicationInfo = LSResponse.siteInfo[0];

      // Verify the task id existence
      if (replicationInfo.subTask?.taskId == null)
      {
        // The task check fails when subTask is missing, because the null-conditional access then
        // yields null; the response is a 404 HandlerException.
        string details = $"Error fetching the task id from the replication response.";
        Logger.Write(Severity.Notice, details);

        throw new HandlerException(HttpStatusCode.NotFound, details);
      }

      CVSQLiDA sqlHandler = new CVSQLiDA();
      // The action is lower-cased before comparing, so "Online" and "ONLINE" also match; the
      // original action string is still passed to the handler.
      if (action.ToLower() == "online")
      {
        result = sqlHandler.ProcessDatabaseOnlineOperation(replicationInfo, action);
      }
      else
      {
        message = $"Action: {action} is not supported.";
        Logger.Write(Severity.Notice, message);
        throw new ParameterException(message);
      }

      return Ok(result);
    }

    /// <summary>
    /// Boot info for a continuous pair; bootType uses the overload without a default, while
    /// replicationPairId falls back to 0 and latest to false.
    /// </summary>
    [HttpGet("Replications/Monitors/Continuous/Boot")]
    public IActionResult GetContinuousReplicationMonitorBootInfo()
    {

      int bootType = GetConvertParameter<int>("bootType", "GetContinuousReplicationMonitorBootInfo");
      int replicationPairId = GetConvertParameter<int>("replicationPairId", 0, "GetContinuousReplicationMonitorBootInfo");
      var latest = GetConvertParameter<bool>("latest", false, "GetContinuousReplicationMonitorBootInfo");

      var op = new CVWebHandlerVMManagement();
      var procInfo = op.GetContinuousReplicationMonitorBootInfo(replicationPairId, bootType, latest);

      return Ok(procInfo);
    }

    /// <summary>
    /// Body-driven boot info update; the handler's result is returned as 200 whatever it contains.
    /// </summary>
    [HttpPut("Replications/Monitors/Continuous/Boot")]
    public IActionResult UpdateContinuousReplicationMonitorBootInfo([FromBody] BlockReplicationMsg.SetBlockReplicationBootInfoReq req)
    {
      var op = new CVWebHandlerVMManagement();
      var procInfo = op.UpdateContinuousReplicationMonitorBootInfo(req);

      return Ok(procInfo);
    }

    [HttpPut("Replications/Monitors/Continuous/RecoveryOptions")]
    /** 
     * Update the recovery options(Power Off, Trident Mount) of the given replication pair.
     */
    public IActionResult UpdateContinuousReplicationMonitorRecoveryOptions([FromBody] BlockReplicationMsg.BLRUpdateRecoveryOptionsReq req)
    {
      var op = new CVWebHandlerVMManagement();
      var procInfo = op.UpdateContinuousReplicationMonitorRecoveryOptions(req);

      return Ok(procInfo);
    }

    /// <summary>
    /// VM scale info for a continuous pair; subclientId, vmUuid and destProxyClientId are read with
    /// the overload that takes no default, so none falls back to a value.
    /// </summary>
    [HttpGet("Replications/Monitors/Continuous/VmScale")]
    public IActionResult GetContinuousReplicationMonitorVmScaleInfo()
    {

      int subclientId = GetConvertParameter<int>("subclientId", "GetContinuousReplicationMonitorVmScaleInfo");
      string vmUuid = GetConvertParameter<string>("vmUuid", "GetContinuousReplicationMonitorVmScaleInfo");
      // The query name destProxyClientId is passed to the handler as proxyClientId.
      int proxyClientId = GetConvertParameter<int>("destProxyClientId", "GetContinuousReplicationMonitorVmScaleInfo");

      var op = new CVWebHandlerVMManagement();
      var procInfo = op.GetContinuousReplicationMonitorVmScaleInfo(subclientId, vmUuid, proxyClientId);

      return Ok(procInfo);
    }

    /// <summary>
    /// Passes the store library request body straight to the handler and wraps the reply in 200.
    /// </summary>
    [HttpPost("Replications/RPStore")]
    public IActionResult PerformReplicationStoreOperation([FromBody] EVGuiMsg.RPStoreLibraryReq req)
    {
      var op = new CVWebHandlerVMManagement();
      var procInfo = op.PerformReplicationStoreOperation(req);

      return Ok(procInfo);
    }

    /// <summary>
    /// Both filters default to 0 and are logged at Info before the query, which also receives the
    /// session's user and locale.
    /// </summary>
    [HttpGet("Replications/Groups")]
    public IActionResult GetReplicationGroups()
    {
      Object result = null;
      int applicationId = GetConvertParameter<int>("applicationId", 0, "GetReplicationGroups");
      int appGroupId = GetConvertParameter<int>("appGroupId", 0, "GetReplicationGroups");

      Logger.Write(Severity.Info, $"User Provided application Id: {applicationId}");
      Logger.Write(Severity.Info, $"User Provided appGroupId Id: {appGroupId}");

      var service = provider.GetService<ICVIDAEntityDbContext>();
      result = service.GetReplicationGroups(LoggedInUserId, CurrentLocaleId, applicationId, appGroupId);

      return Ok(result);
    }

    /// <summary>
    /// Array replication entities for a copy, subclient and client, each filter defaulting to 0 and
    /// logged only when positive.
    /// </summary>
    [HttpGet("Replications/ArrayEntities")]
    public IActionResult GetArrayReplicationEntities()
    {
      Object result = null;
      // The applicationId query value is stored in appGroupId and placed in the request as the
      // subclient's subclientId.
      int appGroupId = GetConvertParameter<int>("applicationId", 0, "GetArrayReplicationEntities");
      int copyId = GetConvertParameter<int>("copyId", 0, "GetArrayReplicationEntities");
      int clientId = GetConvertParameter<int>("clientId", 0, "GetArrayReplicationEntities");

      if (appGroupId > 0)
      {
        Logger.Write(Severity.Info, $"User Provided application Id: {appGroupId}");
      }
      if (copyId > 0)
      {
        Logger.Write(Severity.Info, $"User Provided copy Id: {copyId}");
      }

      if (clientId > 0)
      {
        Logger.Write(Severity.Info, $"User Provided client Id: {clientId}");
      }

      var msg = new ApiMsg.GetArrayReplicationEntities()
      {
        copyId = copyId,
        subclient = new CvEntitiesMsg.SubClientEntity() { subclientId = appGroupId },
        processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo()
        {
          user = new CvEntitiesMsg.UserEntity
          {
            userId = LoggedInUserId
          }
        },
        source = new CvEntitiesMsg.ClientEntity() { clientId = clientId }
      };

      // This read uses the virtualization context rather than the entity context used by the other
      // reads.
      var service = provider.GetService<IVirtualizationDbContext>();
      result = service.GetArrayReplicationEntities(msg);

      return Ok(result);
    }

    /// <summary>
    /// Shares the Replications/Groups path with the GET above and differs only by verb; the body
    /// creates a continuous replication group through the handler.
    /// </summary>
    [HttpPost("Replications/Groups")]
    public IActionResult CreateReplicationGroups([FromBody] EVGuiMsg.SetBlockLevelReplicationRequest req)
    {
      var op = new CVWebHandlerVMManagement();
      var result = op.CreateContinuousReplicationGroup(req);

      return Ok(result);
    }

    /// <summary>
    /// The leading slash makes this template absolute, so it ignores any controller-level route
    /// prefix; pairId is read through GetConvertParameter with a default of 0.
    /// </summary>
    [HttpGet("/Replications/Statistics/{pairId}")]
    public IActionResult GetReplicationStatistics()
    {
      int pairId = GetConvertParameter<int>("pairId", 0, "GetReplicationStatistics");

      var op = new CVWebHandlerVMManagement();
      var statisticsInfo = op.GetReplicationStatistics(pairId);

      return Ok(statisticsInfo);
    }

    /// <summary>
    /// Lists clients eligible for continuous replication; the path is absolute for the same reason
    /// as the statistics route.
    /// </summary>
    [HttpGet("/Replications/FileSystem/Clients")]
    public IActionResult GetEligibleBLRClients()
    {
      var op = new CVWebHandlerVMManagement();
      var BLRClientsInfo = op.GetEligibleBLRClients();

      return Ok(BLRClientsInfo);
    }

    /// <summary>
    /// The POST routes with an int group id log the action and forward to the string-typed PUT
    /// action methods, so both route forms share the same handler call.
    /// </summary>
    [HttpPost("ReplicationGroups/{replicationGroupId}/Action/Failback")]
    public IActionResult FailbackReplicationGroup(int replicationGroupId)
    {
      Logger.Write(Severity.Info, $"Failback action for replication group: {replicationGroupId}");
      // Passing a string argument makes overload resolution pick the string-typed method rather
      // than recursing into this one.
      return FailbackReplicationGroup(replicationGroupId.ToString());
    }

    [HttpPost("ReplicationGroups/{replicationGroupId}/Action/PlannedFailover")]
    public IActionResult PlannedFailoverReplicationGroup(int replicationGroupId)
    {
      Logger.Write(Severity.Info, $"PlannedFailover action for replication group: {replicationGroupId}");
      return PlannedFailoverReplicationGroup(replicationGroupId.ToString());
    }

    [HttpPost("ReplicationGroups/{replicationGroupId}/Action/UnplannedFailover")]
    public IActionResult UnplannedFailoverReplicationGroup(int replicationGroupId)
    {
      Logger.Write(Severity.Info, $"UnplannedFailover action for replication group: {replicationGroupId}");
      return UnplannedFailoverReplicationGroup(replicationGroupId.ToString());
    }

    [HttpPost("ReplicationGroups/{replicationGroupId}/Action/TestBoot")]
    public IActionResult TestBootReplicationGroup(int replicationGroupId)
    {
      Logger.Write(Severity.Info, $"TestBoot action for replication group: {replicationGroupId}");
      return TestBootReplicationGroup(replicationGroupId.ToString());
    }

    /// <summary>
    /// Deletes a group by id through the handler; the handler's reply is returned as 200 whatever
    /// it contains.
    /// </summary>
    [HttpDelete("ReplicationGroups/{replicationGroupId}")]
    /** 
     * This API is used to delete a replication-group.
     */
    public IActionResult DeleteReplicationGroup(int replicationGroupId)
    {
      var op = new CVWebHandlerVMManagement();
      var response = op.DeleteReplicationGroup(replicationGroupId);
      return Ok(response);
    }

    //To update either continuous or livesync(i.e streaming) replication monitor
    [HttpPut("Replications/Monitors/{replicationtype}")]
    public IActionResult UpdateContinuousReplicationMonitorReplicationType([FromBody] string updateRequest)
    {
      // Updates a streaming or continuous monitor from a raw string body, JSON or XML, that is
      // normalised to XML and decoded by its root element name.
      ProcessingInfoBase procInfo = null;
      var op = new CVWebHandlerVMManagement();
      // The type comes from the route token replicationtype, read through the same parameter
      // helper as query values.
      var replicationType = GetConvertParameter<string>("replicationtype", "UpdateContinuousReplicationMonitorReplicationType");

      // After this call the text is XML whatever format was sent, so the root-name checks and
      // XMLDecoder below see one format.
      string updateMessage = GetReqMessage(updateRequest);

      Logger.Write(Severity.Info, $"Request XML is {updateMessage}");

      //check if it is a stream update request
      if (true == replicationType.Equals("streaming", StringComparison.OrdinalIgnoreCase) && updateMessage.IndexOf("App_SetVSAReplicationReq", StringComparison.CurrentCultureIgnoreCase) != -1)
      {
        // Streaming needs both the route type and the App_SetVSAReplicationReq name somewhere in
        // the XML; a streaming route with another body falls through to the 404 branch.
        AppMsg.SetVSAReplicationReq request = XMLDecoder.ReadXml(updateMessage, new AppMsg.SetVSAReplicationReq()) as AppMsg.SetVSAReplicationReq;
        procInfo = op.UpdateStreamingReplicationMonitors(request, LoggedInUserId, CurrentLocaleId);
      }
      //check if it is a continuous update request
      else if (true == replicationType.Equals("continuous", StringComparison.OrdinalIgnoreCase) && updateMessage.IndexOf("BlockReplication_SetBlockReplicationInfoReq", StringComparison.CurrentCultureIgnoreCase) != -1)
      {
        // The success flag from the handler is discarded, so this route returns 200 with the
        // processing info whether or not the update succeeded.
        BlockReplicationMsg.SetBlockReplicationInfoReq request = XMLDecoder.ReadXml(updateMessage, new BlockReplicationMsg.SetBlockReplicationInfoReq()) as BlockReplicationMsg.SetBlockReplicationInfoReq;
        (procInfo, _) = op.UpdateContinuousReplicationMonitors(request, LoggedInUserId, CurrentLocaleId);
      }
      else
      {
        // Both an unknown type and a known type whose body lacks the expected root name end here
        // with errorCode 2.
        return NotFound(new ApiMsg.GenericResp()
        {
          errorCode = 2,
          errorMessage = $"Unsupported replication type " + replicationType
        });
      }

      return Ok(procInfo);
    }

    /// <summary>
    /// Recovery options update that accepts only continuous requests whose XML holds the
    /// BlockReplication_BLRUpdateRecoveryOptionsReq name.
    /// </summary>
    [HttpPut("Replications/Monitors/{replicationtype}/RecoveryOptions")]
    public IActionResult UpdateReplicationMonitorRecoveryOptions([FromBody] string updateRequest)
    {
      ProcessingInfoBase procInfo = null;
      var op = new CVWebHandlerVMManagement();
      // The name requested is replicationType, spelled differently from the route token
      // replicationtype.
      var replicationType = GetConvertParameter<string>("replicationType", "UpdateReplicationMonitorRecoveryOptions");

      string updateMessage = GetReqMessage(updateRequest);

      Logger.Write(Severity.Info, $"Request XML is {updateMessage}");

      //check if it is a continuous recovery options update request
      if (true == replicationType.Equals("continuous", StringComparison.OrdinalIgnoreCase) && updateMessage.IndexOf("BlockReplication_BLRUpdateRecoveryOptionsReq", StringComparison.CurrentCultureIgnoreCase) != -1)
      {
        // As with the continuous monitor update, the handler's success flag is dropped and 200 is
        // returned either way.
        BlockReplicationMsg.BLRUpdateRecoveryOptionsReq request = XMLDecoder.ReadXml(updateMessage, new BlockReplicationMsg.BLRUpdateRecoveryOptionsReq()) as BlockReplicationMsg.BLRUpdateRecoveryOptionsReq;
        (procInfo, _) = op.UpdateReplicationMonitorRecoveryOptions(request, LoggedInUserId, CurrentLocaleId);
      }
      else
      {
        return NotFound(new ApiMsg.GenericResp()
        {
          errorCode = 2,
          errorMessage = $"Unsupported replication type " + replicationType
        });
      }

      return Ok(procInfo);
    }
    /// <summary>
    /// NonAction keeps MVC from routing this public helper as an endpoint; it decides between XML
    /// and JSON from the given header.
    /// </summary>
    [NonAction]
    public CVControllerBase.ContentMessageType GetMsgTypeFromHeader(string key)
    {
      var keyType = GetConvertHeaderValue<string>(key, "GetMsgTypeFromHeader");

      // The earlier of the two media types in the header wins, so a header listing several types
      // follows the first one found.
      var xmlPosition = keyType.IndexOf("application/xml", StringComparison.InvariantCultureIgnoreCase);
      var jsonPosition = keyType.IndexOf(DeploymentConstants.ContentTypeJSON, StringComparison.InvariantCultureIgnoreCase);

      // A missing type becomes Int32.MaxValue so it always loses to any found position.
      xmlPosition = xmlPosition == -1 ? Int32.MaxValue : xmlPosition;
      jsonPosition = jsonPosition == -1 ? Int32.MaxValue : jsonPosition;

      // Ties go to XML, including when neither type appears; for example the JSON constant at
      // index 0 with XML absent gives 0 against MaxValue, which yields JsonType.
      if (jsonPosition >= xmlPosition)
        return CVControllerBase.ContentMessageType.XmlType;

      return CVControllerBase.ContentMessageType.JsonType;
    }
    /// <summary>
    /// Returns the body as XML text, converting only when the Content-Type header favours JSON; XML
    /// bodies pass through unchanged.
    /// </summary>
    [NonAction]
    public string GetReqMessage(string reqXML)
    {
      var headerType = GetMsgTypeFromHeader("Content-Type");
      if (headerType == ContentMessageType.JsonType)
      {
        // Newtonsoft builds an XML document from a JSON object with a single root property, for
        // example {"App_SetVSAReplicationReq":{...}} becomes an App_SetVSAReplicationReq element,
        // which is what the root-name checks look for.
        reqXML = JsonConvert.DeserializeXNode(reqXML).ToString();
      }

      return reqXML;
    }

    /**
     * THIS API IS FOR BACKWARD COMPATIBILITY ONLY
     */
    [HttpPut("Replications/Pairs/{pairId}/Override/RecoveryOptions")]
    public IActionResult UpdateContinuousReplicationRecoveryOptionsForPair([FromBody] string updateOverrideReq)
    {
      // The pairId route segment is not read here; the body passes through unchanged, so the pair
      // must be named inside the request.
      return UpdateContinuousReplicationRecoveryOptions(updateOverrideReq);
    }

    /**
    * THIS API IS TO UPDATE OVERRIDE RECOVERY OPTIONS OF THE GIVEN CONTINOUS REPLICATION PAIR,
    * PAIR ID IS PART OF UPDATE REQUEST.
    */
    [HttpPut("Replications/Pairs/Override/RecoveryOptions")]
    public IActionResult UpdateContinuousReplicationRecoveryOptions([FromBody] string updateOverrideReq)
    {
      // The raw body is logged at Debug before any JSON-to-XML conversion.
      Logger.Write(Severity.Debug, "updateOverrideReq received is " + updateOverrideReq);
      var op = new CVWebHandlerVMManagement();
      // Unlike the monitor updates, no root element name is checked before decoding, and the cast
      // yields null if the decoder returns another type.
      TMMsgMsg.UpdateReplicationOverrideOptionsReq updateRequest = XMLDecoder.ReadXml(GetReqMessage(updateOverrideReq), new TMMsgMsg.UpdateReplicationOverrideOptionsReq()) as TMMsgMsg.UpdateReplicationOverrideOptionsReq;
      var procInfo = op.UpdateReplicationRecoveryOptions(updateRequest, LoggedInUserId, CurrentLocaleId);
      return Ok(procInfo);
    }

  }
}
