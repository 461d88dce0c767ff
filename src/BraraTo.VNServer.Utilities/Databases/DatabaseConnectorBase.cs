using System;
using System.Data;
using System.Data.Common;
using BraraTo.VNServer.Utilities.Configuration;
using BraraTo.VNServer.Utilities.Application;

namespace BraraTo.VNServer.Utilities.Databases
{
    public abstract class DatabaseConnectorBase<TNativeConnection, TNativeCommand, TDataAdapter, TCommandBuilder>
        where TNativeConnection : DbConnection, new()
        where TNativeCommand : DbCommand, new()
        where TDataAdapter : DbDataAdapter, new()
        where TCommandBuilder : DbCommandBuilder, new()
    {
        #region Members

        private readonly Action<TCommandBuilder> _commandBuilderModifier;
        private readonly int _commandTimeout;
        #endregion


        #region Properties

        protected string ConnectionString
        {
            get;
            private set;
        }

        #endregion


        #region Constructor and Destructor

        protected DatabaseConnectorBase(string connectionString, Action<TCommandBuilder> commandBuilderModifier)
        {
            ConnectionString = connectionString;
            _commandBuilderModifier = commandBuilderModifier;
            _commandTimeout = -1;
        }
        protected DatabaseConnectorBase(string connectionString, Action<TCommandBuilder> commandBuilderModifier, int commandTimeout)
        {
            ConnectionString = connectionString;
            _commandBuilderModifier = commandBuilderModifier;
            _commandTimeout = commandTimeout;
        }

        #endregion


        #region Public Methods
        #region Sending commands

        /// <summary>
        /// Executes a scalar command on the database. Creates a new connection.
        /// </summary>
        /// <typeparam name="T">Return data type</typeparam>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <returns>Scalar value</returns>
        protected T ExecuteScalar<T>(string commandText, Action<IDbCommand> commandModifier)
        {
            DbCommand command = BuildNewCommand(commandText, commandModifier);
            try
            {
                return (T)command.ExecuteScalar();
            }
            finally
            {
                command.Connection.Dispose();
                command.Dispose();
            }
        }

        /// <summary>
        /// Executes a scalar command on the database.
        /// </summary>
        /// <typeparam name="T">Return data type</typeparam>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <param name="connection">Existing database connection (not opened by this function!)</param>
        /// <returns>Scalar value</returns>
        protected T ExecuteScalar<T>(string commandText, Action<IDbCommand> commandModifier, TNativeConnection connection)
        {
            using (DbCommand command = BuildNewCommand(commandText, commandModifier, connection))
            {
                return (T)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Executes an SQL command, i.e. a command not returning any data, on the database. Creates a new connection.
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <returns>Number of rows affected</returns>
        protected int ExecuteNonQuery(string commandText, Action<IDbCommand> commandModifier)
        {
            DbCommand command = BuildNewCommand(commandText, commandModifier);
            try
            {
                return command.ExecuteNonQuery();
            }
            finally
            {
                command.Connection.Dispose();
                command.Dispose();
            }
        }

        /// <summary>
        /// Executes an SQL command, i.e. a command not returning any data, on the database.
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <param name="connection">Existing database connection (not opened by this function!)</param>
        /// <returns>Number of rows affected</returns>
        protected int ExecuteNonQuery(string commandText, Action<IDbCommand> commandModifier, TNativeConnection connection)
        {
            using (DbCommand command = BuildNewCommand(commandText, commandModifier, connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes an SQL command, i.e. a command returning data. This function returns
        /// a data reader object that the caller has to close and dispose manually. Creates a new connection.
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <returns>Data reader object</returns>
        protected IDataReader ExecuteAndGetReader(string commandText, Action<IDbCommand> commandModifier)
        {
            DbCommand command = BuildNewCommand(commandText, commandModifier);
            try
            {
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                command.Connection.Dispose();
                command.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Executes an SQL command, i.e. a command returning data. This function returns
        /// a data reader object that the caller has to close and dispose manually.
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <param name="connection">Existing database connection (not opened by this function!)</param>
        /// <returns>Data reader object</returns>
        protected IDataReader ExecuteAndGetReader(string commandText, Action<IDbCommand> commandModifier, TNativeConnection connection)
        {
            using (DbCommand command = BuildNewCommand(commandText, commandModifier, connection))
            {
                return command.ExecuteReader();
            }
        }

        /// <summary>
        /// Executes an SQL command, i.e. a command returning data. Creates a new connection.
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <returns>Data table</returns>
        protected DataTable ExecuteAndGetTable(string commandText, Action<IDbCommand> commandModifier)
        {
            DbCommand command = BuildNewCommand(commandText, commandModifier);
            try
            {
                DataSet ds = new DataSet();
                TDataAdapter dataAdapter = new TDataAdapter { SelectCommand = command };
                dataAdapter.Fill(ds);
                return ds.Tables[0];
            }
            finally
            {
                command.Connection.Dispose();
                command.Dispose();
            }
        }

        /// <summary>
        /// Executes an SQL command, i.e. a command returning data.
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <param name="connection">Existing database connection (not opened by this function!)</param>
        /// <returns>Data table</returns>
        protected DataTable ExecuteAndGetTable(string commandText, Action<IDbCommand> commandModifier, TNativeConnection connection)
        {
            using (DbCommand command = BuildNewCommand(commandText, commandModifier, connection))
            {
                DataSet ds = new DataSet();
                TDataAdapter dataAdapter = new TDataAdapter { SelectCommand = command };
                dataAdapter.Fill(ds);
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// Stores a given data table into a database table.
        /// </summary>
        /// <param name="table">Data table to be stored</param>
        /// <param name="selectCommandText">Text to create the select command for the database table</param>
        protected void UpdateTable(DataTable table, string selectCommandText)
        {
            using (DbCommand selectCommand = BuildNewCommand(selectCommandText, null))
            using (selectCommand.Connection)
            {
                TDataAdapter dataAdapter = new TDataAdapter { SelectCommand = selectCommand };
                TCommandBuilder commandBuilder = new TCommandBuilder { DataAdapter = dataAdapter };

                if (_commandBuilderModifier != null)
                {
                    _commandBuilderModifier(commandBuilder);
                }

                dataAdapter.Update(table.DataSet);
            }
        }

        /// <summary>
        /// Stores a given data table into a database table.
        /// </summary>
        /// <param name="table">Data table to be stored</param>
        /// <param name="selectCommandText">Text to create the select command for the database table</param>
        /// <param name="connection">Existing database connection (not opened by this function!)</param>
        protected void UpdateTable(DataTable table, string selectCommandText, TNativeConnection connection)
        {
            using (DbCommand selectCommand = BuildNewCommand(selectCommandText, null, connection))
            {
                TDataAdapter dataAdapter = new TDataAdapter { SelectCommand = selectCommand };
                TCommandBuilder commandBuilder = new TCommandBuilder { DataAdapter = dataAdapter };

                if (_commandBuilderModifier != null)
                {
                    _commandBuilderModifier(commandBuilder);
                }

                dataAdapter.Update(table.DataSet);
            }
        }

        #region Parameters and values

        /// <summary>
        /// Command modifier adding the parameters given as name, value, name, value...
        /// </summary>
        protected static Action<IDbCommand> WithParameters(params object[] namesAndValues)
        {
            return command =>
                {
                    for (var i = 0; i < namesAndValues.Length; i += 2)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = (string)namesAndValues[i];
                        parameter.Value = namesAndValues[i + 1] ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                };
        }

        protected static int ToInt(DataRow row, string column)
        {
            return Convert.ToInt32(row[column], System.Globalization.CultureInfo.InvariantCulture);
        }

        protected static DateTime ToDateTime(DataRow row, string column)
        {
            return Convert.ToDateTime(row[column], System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion
        #endregion
        #endregion


        #region Private Methods

        #region Build commands

        /// <summary>
        /// Builds a new command object using the specified text and modifier. Creates a new connection.
        /// </summary>
        /// <param name="commandText">Command text</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <returns>Command object</returns>
        protected virtual DbCommand BuildNewCommand(string commandText, Action<IDbCommand> commandModifier)
        {
            var command = CreateConnectedCommand(commandText);

            if (commandModifier != null)
            {
                commandModifier(command);
            }

            return command;
        }

        /// <summary>
        /// Builds a new command object using the specified text and modifier.
        /// </summary>
        /// <param name="commandText">Command text</param>
        /// <param name="commandModifier">Command modifier delegate</param>
        /// <param name="connection">Existing database connection (not opened by this function!)</param>
        /// <returns>Command object</returns>
        protected virtual DbCommand BuildNewCommand(string commandText, Action<IDbCommand> commandModifier, TNativeConnection connection)
        {
            var command = CreateConnectedCommand(commandText, connection);

            if (commandModifier != null)
            {
                commandModifier(command);
            }

            return command;
        }

        #endregion


        private DbCommand CreateConnectedCommand(string commandText)
        {
            var connectedCommand = new TNativeCommand { Connection = CreateConnection(), CommandText = commandText };
            if (_commandTimeout >= 0)
            {
                connectedCommand.CommandTimeout = _commandTimeout;
            }
            return connectedCommand;
        }

        private DbCommand CreateConnectedCommand(string commandText, TNativeConnection connection)
        {
            var connectedCommand = new TNativeCommand { Connection = connection, CommandText = commandText };
            if (_commandTimeout >= 0)
            {
                connectedCommand.CommandTimeout = _commandTimeout;
            }
            return connectedCommand;
        }

        protected TNativeConnection CreateConnection()
        {
            TNativeConnection connection = new TNativeConnection() { ConnectionString = ConnectionString };
            connection.Open();
            return connection;
        }
        #endregion
    }
}
