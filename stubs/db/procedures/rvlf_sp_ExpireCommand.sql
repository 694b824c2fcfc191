-- rvlf_sp_ExpireCommand: marks the command sent to a box at that time: 0 expired, other values
-- how a firmware upgrade ended.
UPDATE CommandSent SET Ack = @tiAck
WHERE BoxID = @intBoxID AND SentDateTime = @dtSendDateTime;
