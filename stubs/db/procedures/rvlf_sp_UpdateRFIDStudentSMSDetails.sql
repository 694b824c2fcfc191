-- rvlf_sp_UpdateRFIDStudentSMSDetails: a vehicle's RFID punches are no longer pending.
UPDATE RFIDPunch SET IsPending = @bitIsPending WHERE VehId = @intVehID;
