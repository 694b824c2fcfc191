-- rvlf_sp_UpdateVehExpiredDetails: marks a vehicle's expiry email (@bitIsEmail 1) or SMS sent.
UPDATE VehicleExpiry SET IsEmailSent = CASE WHEN @bitIsEmail = 1 THEN 1 ELSE IsEmailSent END,
                         IsSMSSent = CASE WHEN @bitIsEmail = 0 THEN 1 ELSE IsSMSSent END
WHERE VehId = @intVehID;
