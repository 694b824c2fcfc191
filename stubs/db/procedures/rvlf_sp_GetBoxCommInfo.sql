-- rvlf_sp_GetBoxCommInfo @intBoxID, @tiType: the box's address ("ip:port") and its DCL.
-- @tiType is taken and not used.
SELECT BoxID, CommAddressValue, SystemInstalled
FROM Box
WHERE BoxID = @intBoxID;
