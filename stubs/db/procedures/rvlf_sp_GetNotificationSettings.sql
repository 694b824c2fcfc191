-- rvlf_sp_GetNotificationSettings: the SMS provider's request parts, domestic then international.
SELECT * FROM NotificationSettings ORDER BY SettingID;
