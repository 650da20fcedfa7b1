-- The ERP tables that the parcels library reads and writes (SQLite form, for the SQL Server
-- stand-in). Tables named STUB_ hold what on the real system comes from the couriers.
create table AUK_PACZKA (
    ID_PACZKI integer primary key, ID_FIRMY integer not null, ID_OBIEKTU integer not null,
    KOD_OPERATORA varchar(30) not null, KONTRAHENT varchar(200), NR_PACZKI varchar(50),
    ID_WYSLANE integer, DATA_NADANIA varchar(10), FORMAT_ETYKIETY varchar(10), ETYKIETA blob);
create table ZAZNACZONE (ID integer not null, ID_SESJI integer not null, primary key (ID, ID_SESJI));
create table AUK_PACZKA_PARAMETRY (ID_FIRMY integer not null, KOD_PARAMETRU varchar(30) not null, WARTOSC varchar(200),
    primary key (ID_FIRMY, KOD_PARAMETRU));
create table PARAM_KONF (TYP char(1) not null, ID_OBIEKTU integer not null, KOD varchar(20) not null,
    WARTOSC varchar(200), ID_FIRMY integer not null, primary key (TYP, ID_OBIEKTU, KOD, ID_FIRMY));
create table INTER_RAPORT_UZYTKOWNIK (ID_UZYTKOWNIKA integer not null, ID_RAPORTU integer not null, DRUKARKA varchar(200));
create table auk_paczka_operatorzy (kod_operatora varchar(30) primary key, tryb_testowy integer);
create table auk_paczkomaty (kod_operatora varchar(30) not null, przewoznik varchar(30) not null,
    kod_punktu varchar(50) not null, nazwa varchar(200), ulica varchar(200), kod_pocztowy varchar(10),
    miasto varchar(100), szerokosc real, dlugosc real, opis varchar(500));
create table STUB_PUNKTY (KOD_OPERATORA varchar(30) not null, KOD_PUNKTU varchar(50) not null, NAZWA varchar(200),
    ULICA varchar(200), KOD_POCZTOWY varchar(10), MIASTO varchar(100), SZEROKOSC real, DLUGOSC real, OPIS varchar(500));
create table STUB_APACZKA_PUNKTY (KOD_OPERATORA varchar(30) primary key, PUNKTY text);
create table STUB_PROTOKOL (ID_FIRMY integer not null, ID_OBIEKTU integer not null, KOD_OPERATORA varchar(30),
    DATA varchar(19) not null, PROTOKOL blob);
