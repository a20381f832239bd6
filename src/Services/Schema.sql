-- The tables and columns of the CommServe database that the web server's contexts read or write.
-- A column holds the message member it is named after (nested members joined by '_').
CREATE TABLE IF NOT EXISTS subclient (
    subclientId INTEGER PRIMARY KEY, subclientName TEXT, clientId INTEGER, clientName TEXT,
    applicationId INTEGER, instanceId INTEGER);

CREATE TABLE IF NOT EXISTS livesync_pair (
    replicationId INTEGER PRIMARY KEY,
    source_subclientId INTEGER, source_subclientName TEXT, source_clientId INTEGER, source_clientName TEXT,
    source_applicationId INTEGER, source_appName TEXT, source_instanceId INTEGER, source_instanceName TEXT,
    destination_clientId INTEGER, destination_clientName TEXT, destination_applicationId INTEGER,
    destination_instanceId INTEGER, destination_instanceName TEXT,
    subTask_taskId INTEGER, replicationGroup_replicationGroupId INTEGER, replicationGroup_replicationGroupName TEXT,
    lastBackupTime INTEGER, lastRestoreTime INTEGER, status INTEGER, SLAStatus INTEGER, RPOSecs INTEGER,
    BkpJobsToSync INTEGER, failoverStatus TEXT, restoreSource TEXT, destinationName TEXT, sourceGuid TEXT,
    destinationGuid TEXT, VMReplInfoProperties TEXT, lastReplicationJobStatus INTEGER,
    lastReplicationJobFailureReason TEXT, isFailbackAllowed INTEGER);

CREATE TABLE IF NOT EXISTS vsa_replication (
    replicationId INTEGER PRIMARY KEY,
    entity_subclientId INTEGER, entity_subclientName TEXT, entity_clientId INTEGER, entity_clientName TEXT,
    entity_applicationId INTEGER, entity_instanceId INTEGER,
    destinationInstance_clientId INTEGER, destinationInstance_clientName TEXT, destinationInstance_applicationId INTEGER,
    destinationInstance_instanceId INTEGER, destinationInstance_instanceName TEXT,
    subTask_taskId INTEGER, replicationGroup_replicationGroupId INTEGER, replicationGroup_replicationGroupName TEXT,
    lastBackupTime INTEGER, lastRestoreTime INTEGER, status INTEGER, SLAStatus INTEGER, RPOSecs INTEGER,
    BkpJobsToSync INTEGER, FailoverStatus TEXT, sourceName TEXT, destinationName TEXT, sourceGuid TEXT,
    destinationGuid TEXT, VMReplInfoProperties TEXT, vmLastReplicationJobStatus INTEGER,
    vmLastReplicationJobFailureReason TEXT, isFailbackAllowed INTEGER);

CREATE TABLE IF NOT EXISTS replication_job (replicationId INTEGER, jobId INTEGER, failureReason TEXT);

CREATE TABLE IF NOT EXISTS blr_pair (
    id INTEGER PRIMARY KEY, entity_subclientId INTEGER, entity_subclientName TEXT,
    srcClientId INTEGER, sourceName TEXT, destClientId INTEGER, destinationName TEXT,
    replicationGroup_replicationGroupId INTEGER, replicationGroup_replicationGroupName TEXT,
    status INTEGER, eventMessage TEXT, lagTime INTEGER, permanentBootStatus INTEGER, permanentBootStatusMessage TEXT,
    blrRecoveryOpts_powerOff INTEGER, blrRecoveryOpts_tridentMount INTEGER);

CREATE TABLE IF NOT EXISTS replication_group (
    replicationGroupId INTEGER PRIMARY KEY, replicationGroupName TEXT, type TEXT, applicationId INTEGER,
    appGroupId INTEGER, taskId INTEGER, sourceClientId INTEGER, destinationClientId INTEGER,
    enabled INTEGER, state TEXT);

CREATE TABLE IF NOT EXISTS array_replication (
    id INTEGER PRIMARY KEY, subclientId INTEGER, copyId INTEGER, clientId INTEGER, clientName TEXT,
    arrayName TEXT, volumeName TEXT, replicaVolumeName TEXT);

CREATE TABLE IF NOT EXISTS vm (
    strGUID TEXT PRIMARY KEY, clientId INTEGER, vmName TEXT, vmStatus TEXT, lastBackupTime INTEGER, vendor TEXT,
    pseudoClientId INTEGER, vmGroupId INTEGER, companyId INTEGER, isDeleted INTEGER, backupValidationEnabled INTEGER);

CREATE TABLE IF NOT EXISTS vm_user (strGUID TEXT, userId INTEGER);

CREATE TABLE IF NOT EXISTS access_node (
    clientId INTEGER, clientName TEXT, hostName TEXT, vendor TEXT, osType TEXT, companyId INTEGER);

CREATE TABLE IF NOT EXISTS client_package (clientId INTEGER, packageId INTEGER);

CREATE TABLE IF NOT EXISTS client_group (clientGroupId INTEGER, clientGroupName TEXT, clientId INTEGER);

CREATE TABLE IF NOT EXISTS vs_instance (instanceId INTEGER PRIMARY KEY, clientId INTEGER, companyId INTEGER);
