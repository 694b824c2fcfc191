-- rvlf_sp_UpdateMessageReceived_TP: stores a packet from a box. An acknowledgement or response
-- carries the send time of its command (@dtSentDateTime), which is marked acknowledged.
INSERT INTO MessageHistory
    (BoxID, OriginDateTime, DateTimeReceived, CommMode, BoxMsgInTypeId, BoxProtocolTypeName, CommInfo1, CommInfo2,
     ValidGps, Latitude, Longitude, Speed, Heading, SensorMask, CustomProp, SequenceNum, IsArmed, Priority,
     TransMode, Cntlr_ID, Cntlr_Type, Comm_mode, GateWayID, Alarm_Lvl, Cntlr_Mode, Supvsr_State, Load_State,
     DataIn, AlarmTime, IsAlarm, AlarmDet, S1_Available, S2_Available, Return_Delay_inprogress, SentDateTime,
     IgnitionStatus, OdoMeterReading)
VALUES
    (@intBoxID, @dtOriginDateTime, @dtDateTimeReceived, @vcCommMode, @tiBoxMsgInTypeId, @vcBoxProtocolTypeName, @vcCommInfo1, @siCommInfo2,
     @tiValidGps, @dLatitude, @dLongitude, @tiSpeed, @siHeading, @vcSensorMask, @vcCustomProp, @bigSequenceNum, @bitIsArmed, @tiPriority,
     @TransMode, @Cntlr_ID, @Cntlr_Type, @Comm_mode, @GateWayID, @Alarm_Lvl, @Cntlr_Mode, @Supvsr_State, @Load_State,
     @dtDataIn, @dtAlarm, @bitIsAlarm, @AlarmDet, @S1_Available, @S2_Available, @Return_Delay_inprogress, @dtSentDateTime,
     @bitIgnitionStatus, @bigOdoMeterReading);

UPDATE CommandSent SET Ack = 1
WHERE @dtSentDateTime IS NOT NULL AND BoxID = @intBoxID AND SentDateTime = @dtSentDateTime AND Ack IS NULL;
