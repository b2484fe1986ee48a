create table Rx_FaxSentDetails (BatchID int, Batch varchar(50), FileName varchar(260), PrFax varchar(50), PrName varchar(100), jobid varchar(100), status varchar(10), IsDelted int, FaxStatus varchar(500), autofaxsentdatetime datetime, ScheduleTime datetime, UpdatedDate datetime, CreatedDate datetime);
create table Rx_DailyActivityLog (LogType varchar(50), Description varchar(500));
create table Rx_FaxReceived (MessageID varchar(100), CallerId varchar(50), CSID varchar(50), SenderName varchar(100), SenderFaxNumber varchar(50), Subject varchar(260), NoOfPages varchar(10), PageSize varchar(20), FileName varchar(260), CreatedDate datetime);
create table RX_PhrmRxProsessing (BarCodeRxPath varchar(260), status int);
