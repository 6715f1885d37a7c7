-- Harmonogram: słownik zadań i ich wyzwalacze (tabele, z których korzysta HarmonogramDAL)
-- oraz wpisy zadań dostarczanych w tym repozytorium.

create table dbo.HARM_S_ZADAN (
    HSZ_ID_HARM_S_ZADAN int identity(1,1) not null constraint PK_HARM_S_ZADAN primary key,
    HSZ_NAZWA_ZADANIA varchar(100) not null constraint UQ_HARM_S_ZADAN_NAZWA unique,
    HSZ_OPIS_ZADANIA nvarchar(500) null,
    HSZ_NAZWA_KLASY varchar(500) not null,
    -- W = parametry wymagane, O = opcjonalne, N = nieużywane
    HSZ_PARAMETRY_WYMAGANE_OPCJONALNE char(1) not null constraint DF_HSZ_PARAMETRY default 'O',
    HSZ_CZY_AKTYWNE bit not null constraint DF_HSZ_CZY_AKTYWNE default 1
)
GO

create table dbo.HARM_WYZWALACZE_ZADAN (
    HWZ_ID_HARM_WYZWALACZE_ZADAN int identity(1,1) not null constraint PK_HARM_WYZWALACZE_ZADAN primary key,
    HWZ_ID_HARM_S_ZADAN int not null constraint FK_HWZ_HARM_S_ZADAN references dbo.HARM_S_ZADAN (HSZ_ID_HARM_S_ZADAN),
    HWZ_ID_FIRMY int not null,
    HWZ_CZY_AKTYWNY bit not null,
    -- czas ostatniej zmiany wyzwalacza: ZwrocListeZadanDoWykonania zwraca wiersze zmienione po podanym czasie
    HWZ_TIMESTAMP datetime not null,
    HWZ_KONFIGURACJA nvarchar(max) not null,
    HWZ_OPIS_WYZWALACZA nvarchar(500) null,
    HWZ_PARAMETRY nvarchar(max) null,
    HWZ_CZY_USUNIETY bit not null constraint DF_HWZ_CZY_USUNIETY default 0,
    -- O = OK, B = błąd, U = uruchomione
    HWZ_STATUS char(1) not null constraint DF_HWZ_STATUS default 'O',
    HWZ_KOMUNIKAT nvarchar(max) null,
    HWZ_DATA_OSTATNIEGO_URUCHOMIENIA datetime null,
    HWZ_DATA_UTW datetime not null,
    HWZ_ID_UZYTK_UTW int not null,
    HWZ_DATA_MOD datetime null,
    HWZ_ID_UZYTK_MOD int null
)
GO

create index IX_HWZ_TIMESTAMP on dbo.HARM_WYZWALACZE_ZADAN (HWZ_TIMESTAMP)
GO

insert dbo.HARM_S_ZADAN (HSZ_NAZWA_ZADANIA, HSZ_OPIS_ZADANIA, HSZ_NAZWA_KLASY, HSZ_PARAMETRY_WYMAGANE_OPCJONALNE, HSZ_CZY_AKTYWNE)
values
    ('UruchomProgram', N'Uruchamia program z parametrami w folderze roboczym', 'Dravodor.Harmonogram.Zadanie.UruchomProgram.ZadanieUruchomProgram', 'W', 1),
    ('PocztaPobierz', N'Pobiera pocztę ze skrzynek i zapisuje wiadomości z załącznikami', 'Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.ZadaniePocztaPobierz', 'O', 1),
    ('ImportPlikowZKodemKreskowym', N'Importuje pliki oczekujące z kodem kreskowym', 'Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.ZadanieImportPlikowZKodemKreskowym', 'O', 1),
    ('KSeFWyslij', N'Wysyła faktury do KSeF', 'Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.ZadanieKSeFWyslij', 'O', 1),
    ('KSeFPobierz', N'Pobiera faktury z KSeF', 'Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.ZadanieKSeFPobierz', 'O', 1),
    ('KSeFSprawdzStatusSesji', N'Sprawdza status sesji KSeF', 'Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.ZadanieKSeFSprawdzStatusSesji', 'O', 1),
    ('KSeFSprawdzStatusFaktur', N'Sprawdza status faktur wysłanych do KSeF', 'Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.ZadanieKSeFSprawdzStatusFaktur', 'O', 1)
GO
