-- rvlf_sp_GetOTAAckTOSLS @intBoxID, @tiType: the box's latest firmware upgrade command (type 22),
-- when it was sent (UTC) and its acknowledgement, empty while it runs. @tiType is taken and not used.
SELECT BoxID AS BoxId, SentDateTime AS StartTime, SentDateTime AS DisplayStartTime, Ack
FROM CommandSent
WHERE BoxID = @intBoxID AND BoxMsgOutCmdTypeId = 22
ORDER BY SentDateTime DESC
LIMIT 1;
