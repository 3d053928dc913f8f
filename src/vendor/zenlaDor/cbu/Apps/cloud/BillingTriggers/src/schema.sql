CREATE TABLE MachineAgent (
    ID INTEGER PRIMARY KEY,
    CloudAccountId INTEGER NOT NULL,
    Datacenter TEXT NOT NULL,
    Configuration TEXT
);

CREATE TABLE BillingEvent (
    AgentID INTEGER NOT NULL REFERENCES MachineAgent (ID),
    CloudAccountId INTEGER NOT NULL,
    EventTrigger TEXT NOT NULL,
    BillingDate TEXT NOT NULL
);

CREATE TABLE Notification (
    Channel TEXT NOT NULL,
    Recipients TEXT NOT NULL,
    ContentType TEXT NOT NULL,
    Subject TEXT NOT NULL,
    Body TEXT NOT NULL
);
