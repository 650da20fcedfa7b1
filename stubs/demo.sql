-- Demo data: company 1, user 1 working in warehouse object 1.
insert into AUK_PACZKA values
 (1, 1, 1, 'SHIPX', 'Hurtownia "Pod Lipą" Sp. z o.o.', 'SHX000001', null, null, 'pdf',
  cast('%PDF-1.4
1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj
3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 288 432]>>endobj
trailer<</Root 1 0 R>>
%%EOF
' as blob)),
 (2, 1, 1, 'SHIPX', 'Sklep Kowalski', 'SHX000002', null, null, 'pdf', cast('%PDF-1.4 etykieta SHX000002 %%EOF' as blob)),
 (3, 1, 1, 'SHIPX', 'Magazyn Centralny', 'SHX000003', null, null, 'zpl', cast('^XA^FO50,50^A0N,40,40^FDSHX000003^FS^XZ' as blob)),
 (4, 1, 1, 'SHIPX', 'Sklep ABC', 'SHX000004', null, null, 'zpl', cast('^XA^FO50,50^A0N,40,40^FDSHX000004^FS^XZ' as blob)),
 (5, 1, 1, 'DPD', 'Jan Nowak/Serwis', 'DPD000005', null, null, 'zpl', cast('^XA^FO50,50^A0N,40,40^FDDPD000005^FS^XZ' as blob)),
 (6, 1, 1, 'DPD', 'Anna Wiśniewska', 'DPD000006', null, null, 'zpl', cast('^XA^FO50,50^A0N,40,40^FDDPD000006^FS^XZ' as blob)),
 (7, 1, 1, 'POCZTAPOL', 'Urząd Gminy', 'PP000007', 77, '2026-12-10', 'pdf', cast('%PDF-1.4 etykieta PP000007 %%EOF' as blob)),
 (8, 1, 1, 'DPD', 'Bez Etykiety', 'DPD000008', null, null, 'zpl', null);
insert into ZAZNACZONE values (1, 1);
insert into AUK_PACZKA_PARAMETRY values (1, 'SHIPXZbiorczeEtykiety', 'Nie');
insert into PARAM_KONF values ('u', 1, 'PdfKatalog', '/tmp/paczki', 1), ('u', 1, 'DrukTermEtykPaczek', 'Termiczna', 1);
insert into INTER_RAPORT_UZYTKOWNIK values (1, 150, 'Biurowa');
insert into auk_paczka_operatorzy values ('SHIPX', 0), ('RUCH', 0), ('POCZTAPOL', 0), ('APACZKA', 0);
insert into STUB_PUNKTY values
 ('RUCH', 'RU-1001', 'Kiosk Ruchu', 'Floriańska 1', '31-019', 'Kraków', 50.0628, 19.9398, 'przy wejściu'),
 ('RUCH', 'RU-1002', 'Kiosk Ruchu', 'Marszałkowska 10', '00-590', 'Warszawa', 52.2226, 21.0143, ''),
 ('RUCH', 'RU-1003', 'Kiosk Ruchu', 'Piotrkowska 5', '90-406', 'Łódź', 51.7701, 19.4568, ''),
 ('POCZTAPOL', 'PP-200', 'Urząd Pocztowy Kraków 1', 'Westerplatte 20', '31-045', 'Kraków', 50.0633, 19.9432, ''),
 ('POCZTAPOL', 'PP-201', 'Urząd Pocztowy Gdańsk 1', 'Długa 22', '80-801', 'Gdańsk', 54.3486, 18.6516, '');
insert into STUB_APACZKA_PUNKTY values
 ('DPD', '{"status":200,"message":"","response":{"points":{
   "DPD-PL-1":{"foreign_access_point_id":"DPD-PL-1","supplier":"DPD","name":"DPD Pickup Żabka","street":"Długa 1","postal_code":"31-147","city":"Kraków","latitude":50.069,"longitude":19.938,"description":""},
   "DPD-PL-2":{"foreign_access_point_id":"DPD-PL-2","supplier":"DPD","name":"DPD Pickup Stacja","street":"Grójecka 5","postal_code":"02-019","city":"Warszawa","latitude":52.220,"longitude":20.985,"description":"stacja paliw"}}}}'),
 ('UPS', '{"status":200,"message":"","response":{"points":{
   "UPS-1":{"foreign_access_point_id":"UPS-1","supplier":"UPS","name":"UPS Access Point","street":"Rynek 3","postal_code":"50-106","city":"Wrocław","latitude":51.110,"longitude":17.031,"description":""}}}}'),
 ('PWR', '{"status":200,"message":"","response":{"points":{
   "PWR-7":{"foreign_access_point_id":"PWR-7","supplier":"PWR","name":"Paczka w Ruchu","street":"Świętojańska 9","postal_code":"81-368","city":"Gdynia","latitude":54.518,"longitude":18.539,"description":""},
   "PWR-8":{"foreign_access_point_id":"PWR-8","supplier":"PWR","name":"Paczka w Ruchu","street":"Półwiejska 2","postal_code":"61-888","city":"Poznań","latitude":52.401,"longitude":16.927,"description":""}}}}');
insert into STUB_PROTOKOL values (1, 1, 'SHIPX', '2026-12-10 15:00:00', cast('%PDF-1.4 protokol odbioru SHIPX 2026-12-10 %%EOF' as blob));
