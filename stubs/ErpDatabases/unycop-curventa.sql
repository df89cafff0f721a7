-- Stand-in Unycop current-sale database (Access CurVenta.accdb) for SQLite. Load with: sqlite3 CurVenta.db < unycop-curventa.sql
CREATE TABLE Ventas (IdVenta INTEGER, NPuesto INTEGER);
INSERT INTO Ventas VALUES (1001, 3);
