CREATE TABLE IF NOT EXISTS ClientState (
    IP text,
    Date text,
    Time text,
    Device text,
    BizNo text,
    SerialNo text,
    State text,
    TransName text,
    Remark text
);
