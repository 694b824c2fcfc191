-- rvlf_sp_GetVehExpiryDetails: expiry emails, expiry SMS, SMS-status emails, then the pending
-- RFID punches for SMS, email and push (a push row has a device OS, and its device token in
-- VehNotificationList).
SELECT VehId, VehExpiryList, VehNotificationList FROM VehicleExpiry WHERE IsEmailSent IS NULL AND VehExpiryList IS NOT NULL;
SELECT VehId, MobileNo, DisplayName, MessageTemplate, SMSsettings FROM VehicleExpiry WHERE IsSMSSent IS NULL AND MobileNo IS NOT NULL;
SELECT VehicleSMSStatus, VehNotificationList, SMSsub FROM VehicleSMSStatus;
SELECT VehId, MsgType, MessageTemplate, MobileNo, DisplayName, SMSsettings FROM RFIDPunch WHERE IsPending = 1 AND MobileNo IS NOT NULL;
SELECT VehId, MsgType, MessageTemplate, VehNotificationList, SMSsub FROM RFIDPunch WHERE IsPending = 1 AND IntDevOS IS NULL AND VehNotificationList IS NOT NULL;
SELECT VehId, MsgType, MessageTemplate, VehNotificationList, SMSsub, IntDevOS FROM RFIDPunch WHERE IsPending = 1 AND IntDevOS IS NOT NULL;
