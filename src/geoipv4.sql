-- The table that every command of the program reads and writes.
CREATE TABLE IF NOT EXISTS geoipv4 (
    addrfrom INET,
    addrto INET,
    result VARCHAR
);
