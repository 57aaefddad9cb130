INSERT INTO visit (PatientId, Note) VALUES (1, 'v3');
INSERT INTO no_such_table VALUES (1);
