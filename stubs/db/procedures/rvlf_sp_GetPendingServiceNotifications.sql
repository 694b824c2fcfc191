-- rvlf_sp_GetPendingServiceNotifications: maintenance notices not yet mailed.
SELECT UserId, DisplayName, Email, Subject, Notifications FROM ServiceNotification WHERE IsSent IS NULL;
