/*
 * Keeps Quartz.NET jobs in step with the trigger table and runs the task each trigger names. Start
 * reads every trigger, schedules each active one as a WyzwalaczJob keyed by its ID, and adds an
 * OdczytZmianJob that every 60 seconds calls OdczytajZmiany again for rows newer than the latest
 * timestamp seen. Each job's data map carries this instance, the trigger row and its parsed
 * configuration; when it fires, Wykonaj applies the week and month rules, checks parameters, loads
 * the task class, runs it and writes its status through HarmonogramDAL. Start must run before
 * Stop, which uses the scheduler Start creates.
 */
using Dravodor.Harmonogram.DAL;
using Dravodor.Harmonogram.DAL.Dane;
using Dravodor.Harmonogram.Interfejsy;
using Dravodor.Harmonogram.Wspolne.Interfejsy;
using Dravodor.Harmonogram.Wspolne.Klasy;
using Dravodor.Harmonogram.Wspolne.Providers;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dravodor.Harmonogram
{
    /// <summary>
    /// Harmonogram zadań: planuje wyzwalacze z bazy w Quartz.NET, odczytuje ich zmiany i uruchamia zadania
    /// </summary>
    public class Harmonogram
    {
        /// <summary>
        /// Co ile sekund odczytywane są zmiany wyzwalaczy
        /// </summary>
        private const int INTERWAL_ODCZYTU_ZMIAN = 60;

        // Zapytanie ZwrocListeZadanDoWykonania traktuje 1900-01-01 jak brak znacznika czasu.
        private static readonly DateTime BRAK_TIMESTAMP = new DateTime(1900, 1, 1);

        /// <summary>
        /// Keys of the job data maps, read back by the nested job classes; KLUCZ_HARMONOGRAM also
        /// names the group of the change-reading job.
        /// </summary>
        private const string KLUCZ_HARMONOGRAM = "Harmonogram";
        private const string KLUCZ_WYZWALACZ = "Wyzwalacz";
        private const string KLUCZ_KONFIGURACJA = "Konfiguracja";

        private readonly IParametryHarmonogramu _parametryHarmonogramu;
        private readonly TraceSource _log;
        private IScheduler _scheduler;
        /// <summary>
        /// Newest HWZ_TIMESTAMP seen so far, passed to the DAL so each read returns only rows
        /// changed since; Start resets it to BRAK_TIMESTAMP.
        /// </summary>
        private DateTime _timestamp;

        public Harmonogram(IParametryHarmonogramu parametryHarmonogramu, bool czyTrybKonsolowy)
        {
            _parametryHarmonogramu = parametryHarmonogramu;

            var traceSourceProvider = new TraceSourceProvider();
            // The _Logi folder under the application path is created before the trace source;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Path.Combine(new UzytkiWspolne().ZwrocSciezkeAplikacji(), "_Logi"));
            // The log file name is built from the date taken at construction.
            _log = traceSourceProvider.CreateTraceSource("Harmonogram", traceSourceProvider.FileNameYMD("Harmonogram", DateTime.Now), czyTrybKonsolowy);
        }

        public async Task Start()
        {
            Loguj("Uruchamianie harmonogramu");

            _scheduler = await new StdSchedulerFactory().GetScheduler();
            _timestamp = BRAK_TIMESTAMP;

            // Pierwszy odczyt zwraca wszystkie wyzwalacze.
            await OdczytajZmiany();

            var odczytZmian = JobBuilder.Create<OdczytZmianJob>().WithIdentity("OdczytZmian", KLUCZ_HARMONOGRAM).Build();
            odczytZmian.JobDataMap.Put(KLUCZ_HARMONOGRAM, this);

            // The first check comes 60 seconds after start, since the initial read has already
            // run, then repeats every 60 seconds without end.
            await _scheduler.ScheduleJob(odczytZmian, TriggerBuilder.Create()
                .StartAt(DateTimeOffset.Now.AddSeconds(INTERWAL_ODCZYTU_ZMIAN))
                .WithSimpleSchedule(x => x.WithIntervalInSeconds(INTERWAL_ODCZYTU_ZMIAN).RepeatForever())
                .Build());

            await _scheduler.Start();

            Loguj("Harmonogram uruchomiony");
        }

        public async Task Stop()
        {
            Loguj("Zatrzymywanie harmonogramu");

            // Czeka na zakończenie uruchomionych zadań.
            await _scheduler.Shutdown(true);

            Loguj("Harmonogram zatrzymany");
            // The log is closed only after Shutdown(true) has waited for running jobs, so their
            // last entries are still written.
            _log.Close();
        }

        /// <summary>
        /// Odczytuje wyzwalacze zmienione od ostatniego odczytu: zmieniony planuje od nowa, nieaktywny lub usunięty usuwa z harmonogramu
        /// </summary>
        internal async Task OdczytajZmiany()
        {
            IList<HARM_WYZWALACZE_ZADAN_LISTA> lista;

            // The DAL is disposed as soon as the list is read; the scheduling below uses only the
            // list.
            using (var dal = new HarmonogramDAL(_parametryHarmonogramu))
                lista = dal.ZwrocListeZadanDoWykonania(_timestamp);

            foreach (var wyzwalacz in lista)
            {
                // The trigger ID is the name of both the job and its Quartz trigger, so a changed
                // row maps onto the job it replaces.
                var klucz = new JobKey(wyzwalacz.HWZ_ID_HARM_WYZWALACZE_ZADAN.ToString());

                // Every returned row is removed first: an active row is then scheduled afresh, an
                // inactive one stays removed. DeleteJob returns false for a job never scheduled,
                // as on the first read, so nothing is logged then.
                if (await _scheduler.DeleteJob(klucz))
                    Loguj($"Wyzwalacz {klucz.Name}: usunięty z harmonogramu");

                if (wyzwalacz.HWZ_CZY_AKTYWNY)
                    await Zaplanuj(wyzwalacz, klucz);

                // The timestamp advances even when planning failed, so such a row is read again
                // only after it changes.
                if (wyzwalacz.HWZ_TIMESTAMP > _timestamp)
                    _timestamp = wyzwalacz.HWZ_TIMESTAMP;
            }
        }

        private async Task Zaplanuj(HARM_WYZWALACZE_ZADAN_LISTA wyzwalacz, JobKey klucz)
        {
            // Błędny wyzwalacz jest pomijany, pozostałe są planowane.
            try
            {
                // A bad XML configuration, a failing cron expression or a Quartz error all land in
                // the catch below and leave this trigger unscheduled.
                var konfiguracja = KonfiguracjaWyzwalacza.WczytajZXml(wyzwalacz.HWZ_KONFIGURACJA);
                var cron = konfiguracja.CronExpression(null);

                var zadanie = JobBuilder.Create<WyzwalaczJob>().WithIdentity(klucz).Build();
                zadanie.JobDataMap.Put(KLUCZ_HARMONOGRAM, this);
                zadanie.JobDataMap.Put(KLUCZ_WYZWALACZ, wyzwalacz);
                zadanie.JobDataMap.Put(KLUCZ_KONFIGURACJA, konfiguracja);

                // Pominięte uruchomienia (np. przed startem usługi) nie są nadrabiane.
                var trigger = TriggerBuilder.Create()
                    .WithIdentity(klucz.Name)
                    .WithCronSchedule(cron, x => x.WithMisfireHandlingInstructionDoNothing());

                // Optional bounds: without them the cron schedule starts now and has no end.
                if (konfiguracja.DATA_ROZPOCZECIA.HasValue)
                    trigger.StartAt(konfiguracja.DATA_ROZPOCZECIA.Value);

                if (konfiguracja.DATA_ZAKONCZENIA.HasValue)
                    trigger.EndAt(konfiguracja.DATA_ZAKONCZENIA.Value);

                await _scheduler.ScheduleJob(zadanie, trigger.Build());

                Loguj($"Wyzwalacz {klucz.Name}: zaplanowano zadanie {wyzwalacz.HSZ_NAZWA_ZADANIA} ({cron})");
            }
            catch (Exception ex)
            {
                Loguj($"Wyzwalacz {klucz.Name}: błąd planowania: {ex.Message}", TraceEventType.Error);
            }
        }

        /// <summary>
        /// Uruchomienie wyzwalacza w dniu dzis: sprawdza reguły tygodni parzystych i ostatniego dnia miesiąca, parametry wymagane, uruchamia zadanie i zapisuje jego status
        /// </summary>
        internal async Task Wykonaj(HARM_WYZWALACZE_ZADAN_LISTA wyzwalacz, KonfiguracjaWyzwalacza konfiguracja, DateTime dzis)
        {
            var id = wyzwalacz.HWZ_ID_HARM_WYZWALACZE_ZADAN;
            var uzytki = new UzytkiWspolne();

            // Null means no week rule. Example: a value of true on a date in an odd week returns
            // here without writing any status.
            var tygodnieParzyste = konfiguracja.CzyTygodnieParzyste();
            if (tygodnieParzyste.HasValue && tygodnieParzyste.Value != uzytki.IsEvenWeek(dzis))
            {
                Loguj($"Wyzwalacz {id}: pominięty, tydzień {dzis.ToString(Stale.Daty.FORMAT_DATA)} nie jest {(tygodnieParzyste.Value ? "parzysty" : "nieparzysty")}");
                return;
            }

            // Applies only when the configuration asks for the last day of the month and
            // DNI_ROBOCZE has a value: true compares with the last working day, false with the
            // last non-working one, as the log text says.
            if (konfiguracja.CzyOstatniDzienMiesiaca() && konfiguracja.DNI_ROBOCZE.HasValue
                && dzis.Date != uzytki.OstatniDzienMiesiaca(dzis, konfiguracja.DNI_ROBOCZE.Value))
            {
                Loguj($"Wyzwalacz {id}: pominięty, {dzis.ToString(Stale.Daty.FORMAT_DATA)} nie jest ostatnim {(konfiguracja.DNI_ROBOCZE.Value ? "roboczym" : "wolnym")} dniem miesiąca");
                return;
            }

            // Missing required parameters end with BLAD and no run date; the task class is not
            // loaded.
            if (wyzwalacz.HSZ_PARAMETRY_WYMAGANE_OPCJONALNE == Stale.Wyzwalacze.ParametryWymaganeOpcjonalne.Wymagane && wyzwalacz.HWZ_PARAMETRY.ExtIsNullOrWhitespace())
            {
                ZmienStatus(id, null, Stale.Wyzwalacze.Statusy.BLAD, $"Zadanie {wyzwalacz.HSZ_NAZWA_ZADANIA} wymaga parametrów, a wyzwalacz ich nie ma");
                return;
            }

            // The run date is written only here, with the running status; the later OK or BLAD
            // calls pass null for it.
            ZmienStatus(id, DateTime.Now, Stale.Wyzwalacze.Statusy.URUCHOMIONY, null);

            try
            {
                // Loading the class sits inside the try, so a missing or failing class also ends
                // as BLAD.
                var zadanie = await uzytki.UtworzObiektZadaniaWgNazwyKlasy(wyzwalacz.HSZ_NAZWA_KLASY, s => Loguj(s), _parametryHarmonogramu.SciezkiWyszukiwaniaZadan);

                // A null result from ExtXmlToObj gives an empty dictionary; ToDictionary throws on
                // a repeated name, which also ends as BLAD.
                var parametryZadania = (wyzwalacz.HWZ_PARAMETRY.ExtXmlToObj<Parametry>()?.ParametryList ?? new List<Parametr>())
                    .ToDictionary(p => p.nazwa, p => p.wartosc);
                // Set after the XML parameters, so it overwrites any parameter of the same name.
                parametryZadania[StaleInterfejsow.ParametryZadania.IdFirmy] = wyzwalacz.HWZ_ID_FIRMY.ToString();

                var parametryPolaczenia = new Dictionary<string, string>
                {
                    [StaleInterfejsow.ParametryPolaczenia.Serwer] = _parametryHarmonogramu.Serwer,
                    [StaleInterfejsow.ParametryPolaczenia.Baza] = _parametryHarmonogramu.Baza,
                    [StaleInterfejsow.ParametryPolaczenia.Uzytkownik] = _parametryHarmonogramu.Uzytkownik,
                    [StaleInterfejsow.ParametryPolaczenia.Haslo] = _parametryHarmonogramu.Haslo,
                    [StaleInterfejsow.ParametryPolaczenia.IntegratedSecurity] = _parametryHarmonogramu.IntegratedSecurity,
                    [StaleInterfejsow.ParametryPolaczenia.TrustServerCertificate] = _parametryHarmonogramu.TrustServerCertificate
                };

                // Each line the task logs is prefixed with the trigger ID.
                await zadanie.WykonajAsync(parametryPolaczenia, parametryZadania, s => Loguj($"Wyzwalacz {id}: {s}"));

                ZmienStatus(id, null, Stale.Wyzwalacze.Statusy.OK, null);
            }
            catch (Exception ex)
            {
                ZmienStatus(id, null, Stale.Wyzwalacze.Statusy.BLAD, ex.Message);
            }
        }

        private void ZmienStatus(int id, DateTime? dataUruchomienia, string status, string komunikat)
        {
            // BLAD is logged as an error, other statuses as information; the message is appended
            // only when not null.
            Loguj($"Wyzwalacz {id}: status {status}{(komunikat == null ? "" : ": " + komunikat)}",
                  status == Stale.Wyzwalacze.Statusy.BLAD ? TraceEventType.Error : TraceEventType.Information);

            using (var dal = new HarmonogramDAL(_parametryHarmonogramu))
                dal.ZadanieZmienStatus(id, dataUruchomienia, status, komunikat);
        }

        private void Loguj(string tekst, TraceEventType typ = TraceEventType.Information)
        {
            _log.TraceEvent(typ, 0, $"{DateTime.Now.ToString(Stale.Daty.FORMAT_DATA_CZAS)} {tekst}");
        }

        /// <summary>
        /// Zadanie Quartz uruchamiające wyzwalacz; ten sam wyzwalacz nie biegnie dwa razy naraz
        /// </summary>
        [DisallowConcurrentExecution]
        private class WyzwalaczJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                var dane = context.JobDetail.JobDataMap;
                // DateTime.Today is taken at the moment the job fires, so the week and month rules
                // are checked against the run day.
                return ((Harmonogram)dane[KLUCZ_HARMONOGRAM]).Wykonaj((HARM_WYZWALACZE_ZADAN_LISTA)dane[KLUCZ_WYZWALACZ], (KonfiguracjaWyzwalacza)dane[KLUCZ_KONFIGURACJA], DateTime.Today);
            }
        }

        /// <summary>
        /// A change read that outlasts the 60-second interval is not started again alongside
        /// itself, so _timestamp has one writer at a time.
        /// </summary>
        [DisallowConcurrentExecution]
        private class OdczytZmianJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                return ((Harmonogram)context.JobDetail.JobDataMap[KLUCZ_HARMONOGRAM]).OdczytajZmiany();
            }
        }
    }
}
