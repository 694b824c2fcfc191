-- rvlf_sp_UpdateNotificationsSent: the outcome of one notification, sent or failed with its error.
UPDATE Notification SET IsSent = @bitIsSent, Error = @vcError WHERE MessageInID = @bigMessageInID;
-- A failed SMS query answer is recorded by the query's MessageInID and userID.
UPDATE SMSBasedQuery SET IsSent = @bitIsSent, Error = @vcError WHERE MessageInID = @bigMessageInID AND userID = @bigUserID;
