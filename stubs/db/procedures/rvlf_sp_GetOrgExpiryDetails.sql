-- rvlf_sp_GetOrgExpiryDetails: organisations whose licence expires in @intDueFrom to @intDueTo
-- days; one summary row (NULL list when there are none), then one mail per organisation.
SELECT group_concat('<p>' || OrgName || ' : licence expires on ' || LicenceExpiryDate || '</p>', '') AS OrgExpiryList,
       max(OrgNotificationList) AS OrgNotificationList
FROM Organisation
WHERE julianday(LicenceExpiryDate) - julianday(date('now')) BETWEEN @intDueFrom AND @intDueTo;

SELECT '<p>Dear ' || OrgName || ',</p><p>Your licence expires on ' || LicenceExpiryDate || '.</p>' AS EmailBody, AdminEmail AS EmailList
FROM Organisation
WHERE julianday(LicenceExpiryDate) - julianday(date('now')) BETWEEN @intDueFrom AND @intDueTo;
