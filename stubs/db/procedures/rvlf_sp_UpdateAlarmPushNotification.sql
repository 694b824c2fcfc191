-- rvlf_sp_UpdateAlarmPushNotification: marks an alarm's push sent.
INSERT OR REPLACE INTO AlarmPushNotification (AlarmId, IsPushSent) VALUES (@bigAlarmID, 1);
