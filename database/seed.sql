-- Données minimales pour se connecter et voir chaque écran fonctionner.
-- Connexion vendeur : vendeur@groupy.local / vendeur123 (hash bcrypt ci-dessous).

INSERT INTO utilisateur (id_user, email, mot_de_passe) VALUES
    (1, 'vendeur@groupy.local', '$2a$10$lBwBXoNTeRI7bOhp7gNx5.5SDZoMsRf3ZMcYeAq54h9dgtLVGJsdy'),
    (2, 'client@groupy.local', '$2a$10$Evjc0powCMB.Sc7ITFYCO.g6JTvWqUIgz1lERs6/cA2cfDTcSj5Au');

INSERT INTO vendeur (id_user) VALUES (1);
INSERT INTO client (id_user) VALUES (2);

INSERT INTO produit (id_produit, id_vendeur, nom) VALUES
    (1, 1, 'Casque audio'),
    (2, 1, 'Enceinte Bluetooth');

INSERT INTO prevente (id_prevente, id_produit, quantite, prix_prevente, date_limite, statut_prevente) VALUES
    (1, 1, 10, 49, NOW() + INTERVAL 14 DAY, 1),
    (2, 2, 5, 79, NOW() - INTERVAL 3 DAY, 1);

INSERT INTO facture (id_facture, numero_facture, date_facture, id_client, id_produit, id_prevente, quantite, prix_unitaire, montant_ttc) VALUES
    (1, 'FAC-0001', NOW(), 2, 1, 1, 2, 49.00, 98.00);

INSERT INTO message (id_message, id_prevente, id_vendeur, titre, contenu, type_message, date_creation) VALUES
    (1, 1, 1, 'Prévente ouverte', 'La prévente du casque audio est ouverte jusqu''à la date limite.', 'info', NOW());

INSERT INTO message_client (id_message, id_client) VALUES (1, 2);
