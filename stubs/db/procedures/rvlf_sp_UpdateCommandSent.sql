-- rvlf_sp_UpdateCommandSent: records a command sent to a box.
INSERT INTO CommandSent
    (BoxID, SentDateTime, UserId, Priority, BoxMsgOutCmdTypeId, CommInfo1, CommInfo2, CustomProp, SequenceNum, Scheduled)
VALUES
    (@intBoxID, @dtSentDateTime, @bigUserId, @tiPriority, @tiBoxMsgOutCmdTypeId, @vcCommInfo1, @siCommInfo2, @vcCustomProp,
     @bigSequenceNum, @bitScheduled);
