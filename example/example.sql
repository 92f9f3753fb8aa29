-- The example database of LanraVex: role, database and the tables and function its example page reads.
CREATE ROLE gauge LOGIN PASSWORD 'gauge';
CREATE DATABASE gauges OWNER gauge;
\c gauges
SET ROLE gauge;

CREATE TABLE kpi (
  name text PRIMARY KEY,
  actual numeric,
  goal numeric,
  red numeric,
  yellow numeric,
  maximum numeric,
  tooltip text
);
INSERT INTO kpi VALUES
  ('Sales', 92, 100, 50, 75, 120, 'Sales this month'),
  ('Support', 64, 80, 50, 75, 100, 'Tickets closed'),
  ('Returns', 31, 40, 50, 75, 100, 'Orders returned');

CREATE TABLE sales (region text, year integer, amount numeric, goal numeric);
INSERT INTO sales VALUES
  ('North', 2025, 410, 500), ('North', 2026, 530, 500),
  ('South', 2025, 220, 300), ('South', 2026, 180, 300);

-- called as the stored procedure "sales_by_region;@region=…;@year=…"
CREATE FUNCTION sales_by_region(region text, year integer)
  RETURNS TABLE (amount numeric, goal numeric)
  LANGUAGE sql
  AS $$ SELECT s.amount, s.goal FROM sales s WHERE s.region = $1 AND s.year = $2 $$;
