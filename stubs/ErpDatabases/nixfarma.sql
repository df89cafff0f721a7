-- Stand-in Nixfarma database (Oracle, schema appul) for SQLite: the tables and columns the code reads.
-- Load with: sed "s/@PUESTO@/$(hostname -s)/g" nixfarma.sql | sqlite3 nixfarma.db
CREATE TABLE ah_ventas (operacion INTEGER, puesto TEXT, emp_codigo TEXT, operacion_grupo INTEGER);
CREATE TABLE ah_venta_lineas (emp_codigo TEXT, vta_operacion INTEGER, linea_venta INTEGER, operacion_grupo INTEGER,
  linea_grupo INTEGER, art_codigo TEXT, art_descripcion TEXT, situacion TEXT);
INSERT INTO ah_ventas VALUES (1000, '@PUESTO@', 'EMP1', 5000), (1000, '@PUESTO@', 'EMP2', 5001);
INSERT INTO ah_venta_lineas VALUES ('EMP1', 1000, 1, 5000, 1, '600001', 'ORIGEN 1', 'V'),
  ('EMP1', 1000, 2, 5000, 2, '700001', 'SUSTITUTIVA 1', 'V'), ('EMP1', 1000, 3, 5000, 3, '800001', 'CRUZADA 1', 'V'),
  ('EMP1', 1000, 4, 5000, 4, '700009', 'SUSTITUTIVA 9', 'V'), ('EMP1', 1000, 5, 5000, 5, '800009', 'CRUZADA 9', 'V'),
  ('EMP1', 1000, 6, 5000, 6, '600002', 'ORIGEN 2 ANULADA', 'A'), ('EMP2', 1000, 1, 5001, 1, '600002', 'OTRA EMPRESA', 'V');
