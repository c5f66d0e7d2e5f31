-- The EMR database stand-in (PostgreSQL): only the tables and columns that the fax server reads
-- or writes.
CREATE TABLE fax_result (
    fax_result_id    uuid PRIMARY KEY,
    fax_id           integer,
    fax_status       varchar(20),
    modified_by      integer,
    modify_timestamp timestamp,
    year_sent        integer,
    month_sent       integer,
    day_sent         integer,
    hour_sent        integer,
    minute_sent      integer,
    second_sent      integer,
    doc_id           varchar(36),
    doc_type         varchar(40),
    failure_reason   varchar(255),
    practice_id      varchar(10),
    location_id      uuid
);

CREATE TABLE area_code_rules (
    area_code      varchar(3) PRIMARY KEY,
    dial_prefix    varchar(10),
    dial_area_code char(1)
);

CREATE TABLE practice (
    practice_id    varchar(10) PRIMARY KEY,
    practice_name  varchar(80),
    address_line_1 varchar(80),
    address_line_2 varchar(80),
    city           varchar(40),
    state          varchar(2),
    zip            varchar(10),
    phone          varchar(20),
    fax            varchar(20),
    delete_ind     char(1)
);

CREATE TABLE location_mstr (
    location_id    uuid PRIMARY KEY,
    location_name  varchar(80),
    address_line_1 varchar(80),
    address_line_2 varchar(80),
    city           varchar(40),
    state          varchar(2),
    zip            varchar(10),
    phone          varchar(20),
    fax            varchar(20),
    delete_ind     char(1)
);

CREATE TABLE version (
    product_id       varchar(10),
    version          varchar(20),
    delete_ind       char(1),
    modify_timestamp timestamp
);

INSERT INTO version VALUES ('EMR', '5.8.0', 'N', now());
