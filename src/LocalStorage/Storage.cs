/*
 * Keeps order snapshots and a queue of outgoing send events in a SQL Server Compact file,
 * OrderStorage.sdf, inside the plugin data directory. The constructor builds the file path and
 * connection string and creates an empty database when the file is missing. After that, each
 * public method opens its own DataContext on a new connection, does its work and disposes the
 * context. Compound writes, such as an order with its items or an event with its items, go row by
 * row, and each row is committed as it is written.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Extensions;
using System.IO;

namespace Brarovo.Front.Api.GarmeZa.LocalStorage
{
    public sealed class Storage
    {
        /// <summary>
        /// Connection settings for SQL Server Compact; {0} is replaced with the full file path in
        /// PrepareEnvironment.
        /// </summary>
        private const string ConnectionStringFormat = "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";
        private const string DbExtension = ".sdf";
        /// <summary>
        /// Set only in PrepareEnvironment, so every GetDataContext call relies on the constructor
        /// having run it.
        /// </summary>
        private string connectionString;

        private string DbFileName
        {
            get
            {
                return DbName + DbExtension;
            }
        }

        private string DatabaseFileFullPath { get; set; }

        private static readonly ILog Log = PluginContext.Log;

        /// <summary>
        /// The order matters: the path and connection string must be set before CheckStorageFolder,
        /// because creating the database uses both.
        /// </summary>
        private void PrepareEnvironment()
        {
            // Проверку и создание БД делаем при первом обращении к этому классу.
            DatabaseFileFullPath = Path.Combine(RootFolderName, DbFileName);
            Log.InfoFormat("Path to db: {0}", DatabaseFileFullPath);

            // Формируем строку подключения к БД.
            connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
            Log.InfoFormat("Connection string: {0}", connectionString);

            Log.Info("Check and open db..");
            CheckStorageFolder();
            Log.Info("Db opened");
        }

        private static string DbName => "OrderStorage";
        /// <summary>
        /// With a directory D, Path.Combine gives D\OrderStorage.sdf.
        /// </summary>
        private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        public Storage()
        {
            PrepareEnvironment();
        }

        private DataContext GetDataContext()
        {
            // Every context gets a fresh connection, so no connection is shared between calls.
            return new DataContext(new SqlCeConnection(connectionString));
        }

        private DataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            return new DataContext(connection);
        }

        /// <summary>
        /// The order row is upserted first, then each item; OrderItems must not be null, or the
        /// foreach throws after the order row has already been committed.
        /// </summary>
        public void InsertOrUpdate(OrderStateDto orderState)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.InsertOrUpdate(orderState);

                foreach (var item in orderState.OrderItems)
                    dataContext.InsertOrUpdate(item);
            }
        }

        /// <summary>
        /// Returns null when the order row is absent. Otherwise it loads all of the order's item
        /// rows, including deleted and moved ones.
        /// </summary>
        public OrderStateDto TryGetOrderState(Guid orderId)
        {
            using (var dataContext = GetDataContext())
            {
                var order = dataContext.TryGetOrderState(orderId)?.ToDto();
                if (order != null)
                {
                    order.OrderItems = dataContext.GetOrderStateItems(orderId).Select(item => item.ToDto()).ToList();
                }

                return order;
            }
        }

        public IList<OrderStateItemDto> GetDeletedOrderStateItems(Guid orderId)
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.GetDeletedOrderStateItems(orderId).Select(item => item.ToDto()).ToList();
            }
        }

        public IList<OrderStateItemDto> GetNonDeletedOrderStateItems(Guid orderId)
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.GetNonDeletedOrderStateItems(orderId).Select(item => item.ToDto()).ToList();
            }
        }

        /// <summary>
        /// For each event the event row is written before its item rows.
        /// </summary>
        public void Insert(IEnumerable<SendEventDto> sendEventDtos)
        {
            using (var dataContext = GetDataContext())
            {
                foreach (var item in sendEventDtos)
                {
                    dataContext.Insert(item);

                    foreach (var orderItem in item.OrderItems)
                    {
                        dataContext.Insert(orderItem);
                    }
                }
            }
        }

        public bool TryFindMovedOrderItem(Guid orderItemId, Guid lastOrderId)
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.TryFindMovedOrderItem(orderItemId, lastOrderId);
            }
        }

        /// <summary>
        /// Returns the oldest queued event, optionally for one order, with its items attached, or
        /// null when the queue holds nothing that matches.
        /// </summary>
        public SendEventDto TryGetFirstSendEvent(Guid? orderId = null)
        {
            using (var dataContext = GetDataContext())
            {
                var sendEvent = dataContext.TryGetFirstSendEvent(orderId)?.ToDto();
                if (sendEvent != null)
                {
                    sendEvent.OrderItems = dataContext.GetSendEventItems(sendEvent.Id)
                        .Select(item => item.ToDto())
                        .ToList();
                }

                return sendEvent;
            }
        }

        /// <summary>
        /// The event row is removed first, then its item rows, each with its own commit.
        /// </summary>
        public void DeleteSendEvent(SendEventDto dto)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.DeleteSendEvent(dto.Id);
                dataContext.DeleteSendEventItems(dto.Id);
            }
        }

        public void UpdateIncreaseErrorCount(SendEventDto dto)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.UpdateIncreaseErrorCount(dto.Id);
            }
        }

        public int CalcSendEventsCount()
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.CalcSendEventsCount();
            }
        }

        /// <summary>
        /// Brings an older file up to the current schema. It counts Section columns in OrderItems
        /// through INFORMATION_SCHEMA and adds the column with default 1 only when the count is 0,
        /// so a second call does nothing.
        /// </summary>
        public void UpdateScript_RMS54230()
        {
            using (var dataContext = GetDataContext())
            {
                // Order Item: Section to Table.
                var data = dataContext.ExecuteQuery<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'OrderItems' AND COLUMN_NAME = 'Section'").First();
                if (data == 0)
                {
                    dataContext.ExecuteCommand("ALTER TABLE [OrderItems] ADD COLUMN [Section] INT NOT NULL DEFAULT 1");
                }
            }
        }

        private void CheckStorageFolder()
        {
            // CreateDirectory does nothing when the folder already exists. An existing database
            // file is kept as it is; only a missing file leads to creation.
            Directory.CreateDirectory(RootFolderName);
            // Проверяем наличие файла БД, если такого нет, создаем его с нуля.
            if (!File.Exists(DatabaseFileFullPath))
            {
                RecreateDatabaseAndTryRestoreDatabaseData();
            }
        }

        /// <summary>
        /// The context is built on a new connection from the connection string. DeleteDatabase and
        /// CreateDatabase then rebuild an empty database from the context's mapping, with no data
        /// copied in.
        /// </summary>
        private void RecreateDatabaseAndTryRestoreDatabaseData()
        {
            Log.Info("Started restoring DB");
            using (var dataContext = GetDataContext(new SqlCeConnection(connectionString)))
            {
                // Создаем чистую БД.
                Log.Info("Creating clean DB");
                dataContext.Connection.Close();
                dataContext.DeleteDatabase();
                dataContext.CreateDatabase();
            }
        }
    }
}
