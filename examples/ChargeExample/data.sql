-- One charge rule (15 free minutes, 2 per started hour, at most 20 a day) and one car in the park.
DELETE FROM tc_chargerule WHERE ChargeRuleID = 1;
DELETE FROM tc_usercrdtm_in WHERE CarCode = '粤B12345';
DELETE FROM tc_chargerecordinfo WHERE CarCode = '粤B12345';
INSERT INTO tc_chargerule (ChargeRuleID, ChargeRuleName, UserType, ChargeNo, AllFilesName, PageName, ChildRuleID) VALUES (1, '临时车', 1, 10007, 'Type,TingChetime1,OnedayMoney,ShiDuanMessage,ZuShiShouFei,RemitParkTime|0&15&20&1,0,00:00,23:59,2,60,0,0&0&0&1', '时间收费', -1);
INSERT INTO tc_usercrdtm_in (Serial, CarCode, CarCode2, Crdtm, ParkingLotID, ChargeRuleID, ChannelID, UserName) VALUES ('', '粤B12345', '', '2026-12-14 08:00:00', 1, 1, 1, '');
