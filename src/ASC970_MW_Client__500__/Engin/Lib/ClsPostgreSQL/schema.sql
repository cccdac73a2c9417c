CREATE TABLE IF NOT EXISTS alarmlog
(
    lalm   text      NOT NULL,
    date   timestamp NOT NULL,
    action text      NOT NULL
);
