-- rvlf_sp_GetSMSBasedQueryDetails: answers to SMS queries not yet sent.
SELECT * FROM SMSBasedQuery WHERE IsSent IS NULL;
