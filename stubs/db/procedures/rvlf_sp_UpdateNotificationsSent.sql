-- rvlf_sp_UpdateNotificationsSent: the outcome of one notification, sent or failed with its error.
UPDATE Notification SET IsSent = @bitIsSent, Error = @vcError WHERE MessageInID = @bigMessageInID;
