-- Stand-in Farmatic database (SQL Server) for SQLite: the tables and columns the code reads.
-- Load with: sed "s/@PUESTO@/$(hostname -s)/" farmatic.sql | sqlite3 Farmatic.db
CREATE TABLE Venta (IdVenta INTEGER PRIMARY KEY, Empresa INTEGER, FechaHora TEXT, Maquina TEXT);
CREATE TABLE LineaVenta (IdVenta INTEGER, IdNLinea INTEGER, Codigo TEXT);
INSERT INTO Venta VALUES (999, 1, '2026-12-14 09:30:00', '@PUESTO@');
INSERT INTO Venta VALUES (1000, 1, '2026-12-14 10:05:00', '@PUESTO@');
INSERT INTO LineaVenta VALUES (999, 1, '600002');
INSERT INTO LineaVenta VALUES (1000, 1, '600001'), (1000, 2, '700001'), (1000, 3, '800001'), (1000, 4, '700009'), (1000, 5, '800009');
