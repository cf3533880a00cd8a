// MIDDATA, the SQL Server mirror, runs on PostgreSQL here: its MERGE runs the code's T-SQL text.
global using SqlConnection = Npgsql.NpgsqlConnection;
global using SqlCommand = Npgsql.NpgsqlCommand;
