-- Table written by TaskEventsDatabaseLoggingTarget.
CREATE TABLE TaskEvents (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    EntryDateTime DATETIME2 NOT NULL,
    ComputerName NVARCHAR(256) NULL,
    TaskName NVARCHAR(512) NULL,
    FunctionName NVARCHAR(256) NULL,
    TaskId NVARCHAR(64) NULL,
    InstanceId NVARCHAR(64) NULL,
    StepInstanceId NVARCHAR(64) NULL,
    StepNumber INT NOT NULL,
    EventType NVARCHAR(64) NULL,
    Message NVARCHAR(MAX) NULL
);
