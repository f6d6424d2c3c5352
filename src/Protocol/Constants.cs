using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.GarmeZa.Protocol
{
    public static class Constants
    {
        public const string DefaultEncodingName = "windows-1257";

        // визначальна довжина строки для 0-го шрифту
        public const int DefaultFont0Width = 40;

        // визначальна довжина строки для 1-го шрифту
        public const int DefaultFont1Width = 40;

        // визначальна довжина строки для 2-го шрифту
        public const int DefaultFont2Width = 30;


        // Для друку на чековій стрічці
        public const int DefaultFont0Attribute = 64;
        public const int DefaultFont1Attribute = 80;
        public const int DefaultFont2Attribute = 96;

        // Номер валюти в драйвері
        public const int DefaultCurrencyNumber = 0;

        // Параметри для друку барокоду
        public const int BarCodeType1 = 1;
        public const int BarCodeHriBottom = 1;
        public const int BarCodeHeight100 = 100;
        public const int BarCodeBarWidth = 1;

        // Параметри для друку QR-коду
        public const int QrCodeAlignmentCenter = 1;
        public const int DefaultQrSize = 4;
        // Розміри
        // 1 - tiny
        // 2 - small
        // 4 - normal
        // 6 - large
        // 8 - extralarge
        public static readonly Dictionary<string, int> QrCodeSizes = new Dictionary<string, int>
        {
            { "tiny", 1 },
            { "small", 2 },
            { "normal", 4},
            { "large", 6 },
            { "extralarge", 8 }
        };

        // Час, який чекаємо до завершення друку чеку
        public static readonly TimeSpan PrintMessageTimeout = TimeSpan.FromHours(1);

        // Час, який ждемо перед повторенням спроби відправки помилкового сообщения
        public static readonly TimeSpan UploadMessageErrorTimeout = TimeSpan.FromMinutes(1);

        // Время, которое ждем перед повтором попытки запроса непереданных сообщений
        public static readonly TimeSpan UploadResumeMessageTimeout = TimeSpan.FromSeconds(15);

        // Максимальное время простоя после ошибки 
        public static readonly TimeSpan DefaultErrorTimeout = TimeSpan.FromMinutes(1);

        public static readonly int WarningZReportNumber = 1450;
        public static readonly int BlockZReportNumber = 1500;

        // Теги шрифтів у розмітці тексту
        public static class FontTags
        {
            public const string F0 = "f0";
            public const string F1 = "f1";
            public const string F2 = "f2";
        }
    }
}
