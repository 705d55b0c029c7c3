-- The date-aging back end's tables and the procedures that DateAgingDataAccess calls, written for
-- PostgreSQL because SQL Server can't be had here; stubs/start loads it, and loading it again recreates it.
DROP TABLE IF EXISTS "HolidayName", "HolidayDateStage", "CalendarDate";
CREATE TABLE "HolidayName" ("HolidayNameID" int PRIMARY KEY, "HolidayName" varchar(50));
INSERT INTO "HolidayName" VALUES (1, 'New Year''s Day'), (2, 'Independence Day'), (3, 'Christmas Day');
CREATE TABLE "HolidayDateStage" ("HolidayNameID" int, "HolidayDate" timestamp(0));
-- The dates against which dates are aged in business days.
CREATE TABLE "CalendarDate" ("CalendarDate" date PRIMARY KEY, "HolidayNameID" int NULL, "IsBusinessDay" boolean);

CREATE OR REPLACE FUNCTION "PrintInfoMessage"("Message" text) RETURNS void AS $$
BEGIN
    RAISE NOTICE '% - %', to_char(clock_timestamp(), 'YYYY-MM-DD HH24:MI:SS.MS'), "Message";
END $$ LANGUAGE plpgsql;

CREATE OR REPLACE FUNCTION "GetHolidayNames"() RETURNS TABLE ("HolidayNameID" int, "HolidayName" varchar) AS $$
    SELECT "HolidayNameID", "HolidayName" FROM "HolidayName" ORDER BY "HolidayNameID";
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION "HolidayDatesStageDeleteAll"() RETURNS void AS $$
    DELETE FROM "HolidayDateStage";
$$ LANGUAGE sql;

-- Stages the date only for a holiday name that exists, so an unknown id inserts no row.
CREATE OR REPLACE FUNCTION "InsertHolidayDateStage"("HolidayNameID" int, "HolidayDate" timestamp, OUT "RowsInserted" int) AS $$
    WITH inserted AS (INSERT INTO "HolidayDateStage" SELECT "HolidayNameID", $2 FROM "HolidayName" WHERE "HolidayNameID" = $1 RETURNING 1)
    SELECT count(*)::int FROM inserted;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION "GetHolidayDateStageRowCount"(OUT "NumRows" int) AS $$
    SELECT count(*)::int FROM "HolidayDateStage";
$$ LANGUAGE sql;

-- Replaces the year's calendar dates; a weekday that is no staged holiday is a business day.
CREATE OR REPLACE FUNCTION "DateLoad"("LoadYear" varchar, OUT "Success" char(1)) AS $$
DECLARE
    loadYear int := "LoadYear"::int;
    dates int;
    holidays int;
    businessDays int;
BEGIN
    PERFORM "PrintInfoMessage"(format('Date load for %s started', loadYear));
    DELETE FROM "CalendarDate" WHERE extract(year FROM "CalendarDate") = loadYear;
    INSERT INTO "CalendarDate"
        SELECT day, holiday, extract(isodow FROM day) < 6 AND holiday IS NULL FROM (
            SELECT day::date, (SELECT min("HolidayNameID") FROM "HolidayDateStage" WHERE "HolidayDate"::date = day::date) AS holiday
            FROM generate_series(make_date(loadYear, 1, 1), make_date(loadYear, 12, 31), interval '1 day') AS day) AS days;
    SELECT count(*), count("HolidayNameID"), count(*) FILTER (WHERE "IsBusinessDay") INTO dates, holidays, businessDays
        FROM "CalendarDate" WHERE extract(year FROM "CalendarDate") = loadYear;
    PERFORM "PrintInfoMessage"(format('%s dates, %s holidays, %s business days loaded for %s', dates, holidays, businessDays, loadYear));
    "Success" := 'Y';
END $$ LANGUAGE plpgsql;
