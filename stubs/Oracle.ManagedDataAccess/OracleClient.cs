// Stand-in for Oracle's ODP.NET managed client (Oracle.ManagedDataAccess), which is not served for
// .NET Framework and whose server can't be had here. It holds only the members DbAccess calls and
// hands the work on to MariaDB through MySqlConnector: a stored procedure call becomes a MariaDB
// CALL, and a RefCursor output becomes the procedure's result set.
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using MySqlConnector;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Types
{
    public struct OracleDecimal
    {
        /// <summary>
        /// Backed by System.Decimal, so it holds at most 28 to 29 significant digits. ODP.NET's
        /// OracleDecimal keeps the 38 digits of Oracle NUMBER.
        /// </summary>
        private readonly decimal _value;

        public OracleDecimal(decimal value)
        {
            _value = value;
        }

        public long ToInt64()
        {
            return Convert.ToInt64(_value);
        }

        public override string ToString()
        {
            return _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Clob,
        Date,
        Decimal,
        Int64,
        RefCursor,
        TimeStamp,
        Varchar2
    }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            Connection = new MySqlConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public Task OpenAsync()
        {
            return Connection.OpenAsync();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, OracleDbType oracleDbType, ParameterDirection direction)
        {
            ParameterName = parameterName;
            OracleDbType = oracleDbType;
            Direction = direction;
        }

        internal OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Direction = ParameterDirection.Input;
            Value = value;
        }

        public string ParameterName { get; }
        public OracleDbType? OracleDbType { get; }
        public ParameterDirection Direction { get; }
        public object Value { get; set; }

        internal MySqlParameter ToMySql()
        {
            var parameter = new MySqlParameter(ParameterName, Value ?? DBNull.Value) { Direction = Direction };
            switch (OracleDbType)
            {
                case Client.OracleDbType.Clob: parameter.MySqlDbType = MySqlDbType.LongText; break;
                case Client.OracleDbType.Date:
                case Client.OracleDbType.TimeStamp: parameter.MySqlDbType = MySqlDbType.DateTime; break;
                case Client.OracleDbType.Decimal: parameter.MySqlDbType = MySqlDbType.Decimal; break;
                case Client.OracleDbType.Int64: parameter.MySqlDbType = MySqlDbType.Int64; break;
                case Client.OracleDbType.Varchar2: parameter.MySqlDbType = MySqlDbType.VarChar; break;
            }
            return parameter;
        }

        internal void ReadBack(MySqlParameter parameter)
        {
            Value = parameter.Value is decimal number && OracleDbType == Client.OracleDbType.Decimal
                ? new OracleDecimal(number)
                : parameter.Value;
        }
    }

    public class OracleParameterCollection
    {
        internal readonly List<OracleParameter> Items = new List<OracleParameter>();

        public OracleParameter Add(OracleParameter parameter)
        {
            Items.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(string name, object value)
        {
            return Add(new OracleParameter(name, value));
        }

        public OracleParameter Add(string name, OracleDbType dbType)
        {
            return Add(new OracleParameter(name, dbType, ParameterDirection.Input));
        }

        public OracleParameter Add(string name, OracleDbType dbType, object value, ParameterDirection direction)
        {
            return Add(new OracleParameter(name, dbType, direction) { Value = value });
        }
    }

    public class OracleCommand : IDisposable
    {
        private readonly string _commandText;
        private readonly OracleConnection _connection;
        private MySqlCommand _command;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        /// <summary>
        /// Starts as 0, which is not a named CommandType member. ODP.NET's OracleCommand starts as
        /// Text.
        /// </summary>
        public CommandType CommandType { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        private List<KeyValuePair<OracleParameter, MySqlParameter>> Prepare()
        {
            _command?.Dispose();
            _command = new MySqlCommand(_commandText, _connection.Connection) { CommandType = CommandType };
            var bound = new List<KeyValuePair<OracleParameter, MySqlParameter>>();
            foreach (var parameter in Parameters.Items)
            {
                // A RefCursor parameter is never sent to MariaDB, and its Value is left as it was
                // after execution. ODP.NET fills such an output parameter with an OracleRefCursor.
                if (parameter.OracleDbType == OracleDbType.RefCursor)
                    continue;
                var mySqlParameter = parameter.ToMySql();
                _command.Parameters.Add(mySqlParameter);
                bound.Add(new KeyValuePair<OracleParameter, MySqlParameter>(parameter, mySqlParameter));
            }
            return bound;
        }

        private static void ReadBack(List<KeyValuePair<OracleParameter, MySqlParameter>> bound)
        {
            foreach (var pair in bound)
            {
                if (pair.Key.Direction != ParameterDirection.Input)
                    pair.Key.ReadBack(pair.Value);
            }
        }

        public int ExecuteNonQuery()
        {
            var bound = Prepare();
            int rows = _command.ExecuteNonQuery();
            ReadBack(bound);
            return rows;
        }

        public async Task<int> ExecuteNonQueryAsync()
        {
            var bound = Prepare();
            int rows = await _command.ExecuteNonQueryAsync();
            ReadBack(bound);
            return rows;
        }

        public OracleDataReader ExecuteReader()
        {
            Prepare();
            return new OracleDataReader(_command.ExecuteReader());
        }

        public void Dispose()
        {
            _command?.Dispose();
        }
    }

    public class OracleDataReader : IDisposable
    {
        private readonly MySqlDataReader _reader;

        internal OracleDataReader(MySqlDataReader reader)
        {
            _reader = reader;
        }

        public bool Read() => _reader.Read();
        public int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        /// <summary>
        /// Any column type is converted to text, and a NULL comes back as an empty string.
        /// ODP.NET's GetString throws InvalidCastException for a non-string column or a NULL value.
        /// </summary>
        public string GetString(int ordinal) => Convert.ToString(_reader.GetValue(ordinal));
        public void Dispose() => _reader.Dispose();
    }
}
