-- rvlf_sp_UpdateIgnoredPackets: stores a packet the DCL could not read, with the reason.
INSERT INTO IgnoredPackets (DataPacket, Reason, RecDateTime, CommInfo1, CommInfo2, CommMode)
VALUES (@vcDataPacket, @vcReason, @dtRecDateTime, @vcCommInfo1, @siCommInfo2, @vcCommMode);
