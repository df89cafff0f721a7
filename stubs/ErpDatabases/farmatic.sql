-- Stand-in Farmatic database (SQL Server) for SQLite: the tables and columns the code reads.
-- Load with: sed "s/@PUESTO@/$(hostname -s)/g" farmatic.sql | sqlite3 Farmatic.db
CREATE TABLE Venta (IdVenta INTEGER PRIMARY KEY, Empresa INTEGER, FechaHora TEXT, Maquina TEXT, IdContador INTEGER, XVend_IdVendedor INTEGER);
CREATE TABLE LineaVenta (IdVenta INTEGER, IdNLinea INTEGER, Codigo TEXT);
CREATE TABLE Vendedor (IDVENDEDOR INTEGER PRIMARY KEY, NOMBRE TEXT);
CREATE TABLE Accesos (Id INTEGER PRIMARY KEY, IdMaquina TEXT, IdItem TEXT);
CREATE TABLE Temporales (Id INTEGER PRIMARY KEY, Maquina TEXT, IdMotivo INTEGER);
INSERT INTO Vendedor VALUES (1, 'MARTA'), (2, 'JAVIER');
INSERT INTO Venta VALUES (999, 1, '2026-12-14 09:30:00', '@PUESTO@', 999, 2);
INSERT INTO Venta VALUES (1000, 1, '2026-12-14 10:05:00', '@PUESTO@', 1000, 1);
INSERT INTO LineaVenta VALUES (999, 1, '600002');
INSERT INTO LineaVenta VALUES (1000, 1, '600001'), (1000, 2, '700001'), (1000, 3, '800001'), (1000, 4, '700009'), (1000, 5, '800009');
INSERT INTO Accesos VALUES (120, '@PUESTO@', 'Cierre Operación Ventas'), (45, '@PUESTO@', 'Borrado de líneas en ventas');
INSERT INTO Temporales VALUES (7, '@PUESTO@', 3), (8, '@PUESTO@', 1);
