-- rvlf_sp_UpdateRFIDPushStudentSMSDetails: records the push sent for a vehicle's RFID punches.
UPDATE RFIDPunch SET IsPending = @bitIsPending, PushMessage = @vcMessageDetails WHERE VehId = @intVehID;
