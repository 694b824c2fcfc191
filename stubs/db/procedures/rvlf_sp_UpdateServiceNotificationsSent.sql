-- rvlf_sp_UpdateServiceNotificationsSent: marks the pending maintenance notices mailed.
UPDATE ServiceNotification SET IsSent = 1 WHERE IsSent IS NULL;
