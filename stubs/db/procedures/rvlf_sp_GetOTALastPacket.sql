-- rvlf_sp_GetOTALastPacket: @opr 'S' gives the sequence number a box's firmware upgrade goes on
-- from (one row, NULL when none is recorded); 'U' records it (0 when the upgrade is over).
INSERT OR REPLACE INTO OTAProgress (BoxID, OTASeqNoLastpdated)
SELECT @Boxid, @SeqNo WHERE @opr = 'U';

SELECT p.OTASeqNoLastpdated
FROM (SELECT @Boxid AS BoxID) b LEFT JOIN OTAProgress p ON p.BoxID = b.BoxID
WHERE @opr = 'S';
