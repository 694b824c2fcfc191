-- rvlf_sp_GetPendingNotifications: notifications not yet sent, email, SMS, push and driver push.
-- Pushes of table 2 are not marked by the service and count as sent once read.
SELECT * FROM Notification WHERE Channel = 0 AND IsSent IS NULL;
SELECT * FROM Notification WHERE Channel = 1 AND IsSent IS NULL;
SELECT * FROM Notification WHERE Channel = 2 AND IsSent IS NULL;
SELECT * FROM Notification WHERE Channel = 3 AND IsSent IS NULL;
UPDATE Notification SET IsSent = 1 WHERE Channel = 2 AND IsSent IS NULL;
