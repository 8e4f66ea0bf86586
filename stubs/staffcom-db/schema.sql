-- Stand-in for the StaffCom database (SQL Anywhere): the tables and columns that the service's
-- SQL names, the built-ins it takes from the database, and one location whose workstation is
-- this machine (psql variable host). Loaded by start.sh.
create table system_configuration (corp_code int, loc_code int, application_mode text);
create table location_info (corp_code int, loc_code int, online_sync_frequency int);
create table workstations (corp_code int, loc_code int, computer_name text, online_sync_service_installed char(1));
create table welretro_configuration (onboarding_portal_app_id int);
create table online_sync_session_log (online_sync_session_log_id text primary key, corp_code int, loc_code int,
    start_time timestamp, end_time timestamp);
create table online_sync_session_log_details (online_sync_session_log_detail_id text primary key,
    online_sync_session_log_id text references online_sync_session_log, corp_code int, loc_code int, portal_id int,
    start_time timestamp, end_time timestamp, status_ind char(1), session_comments text, record_ind char(1));
create table dummy (dummy_col int);
insert into dummy values (0);

-- Named counters, one series a location.
create table sequences (name text, corp_code int, loc_code int, last_value int not null,
    primary key (name, corp_code, loc_code));
create function sf_getSequence(text, int, int) returns int language sql as
    'insert into sequences values ($1, $2, $3, 1) on conflict (name, corp_code, loc_code)
     do update set last_value = sequences.last_value + 1 returning last_value';
create function sf_CreateUniqueIdentifier(int, int, int) returns text language sql as
    'select $1 || ''-'' || $2 || ''-'' || $3';
create function isnull(anycompatible, anycompatible) returns anycompatible language sql as
    'select coalesce($1, $2)';

insert into system_configuration values (1, 1, 'O');
insert into location_info values (1, 1, 5);
insert into workstations values (1, 1, :'host', 'Y');
insert into welretro_configuration values (7);
