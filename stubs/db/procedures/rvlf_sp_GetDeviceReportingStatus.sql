-- rvlf_sp_GetDeviceReportingStatus: @tiMode 0 gives the Count of packets stored in the last hour;
-- 1 gives the summary VehicleStatus for EmailList, then one row per organisation admin.
SELECT CASE WHEN @tiMode = 0 THEN (SELECT count(*) FROM MessageHistory WHERE DateTimeReceived >= datetime('now', 'localtime', '-1 hour')) END AS Count,
       CASE WHEN @tiMode = 1 THEN (SELECT group_concat('<p>' || Displayname || ' : ' || VehicleStatus || '</p>', '') FROM VehicleReportingStatus) END AS VehicleStatus;

SELECT Displayname, Email, VehicleStatus FROM VehicleReportingStatus WHERE @tiMode = 1;
