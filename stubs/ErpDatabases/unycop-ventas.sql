-- Stand-in Unycop sales database (Access Ventas.accdb) for SQLite. Load with: sqlite3 Ventas.db < unycop-ventas.sql
CREATE TABLE Ventas (Empresa_ID INTEGER, ID_Venta INTEGER, Fecha TEXT, NPuesto INTEGER);
CREATE TABLE Lineas_Venta (ID_Venta INTEGER, ID_Farmaco INTEGER);
INSERT INTO Ventas VALUES (1, 999, '2026-12-14 09:30:00', 3), (1, 1000, '2026-12-14 10:05:00', 3);
INSERT INTO Lineas_Venta VALUES (999, 600002), (1000, 600001), (1000, 700001), (1000, 800001), (1000, 700009), (1000, 800009);
