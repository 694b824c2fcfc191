-- rvlf_sp_UpdateSMSBasedQuerySent: the outcome of one SMS query answer.
UPDATE SMSBasedQuery SET IsSent = @bitIsSent, Error = @vcError WHERE SMSBasedQueryID = @bigSMSBasedQueryID;
